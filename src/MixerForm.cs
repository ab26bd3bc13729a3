/*
 * Builds the mixer window as a logical canvas of BW by BH units split into panels, each storing
 * its rectangle as fractions of the work area so Relayout can rebuild every panel for any canvas
 * size and then lay out its contents. Flexible panels (the display and the strip panels) place
 * their controls in body units at scale 1, while fixed panels get a uniform scale and centring
 * offset from their design size. The constructor runs in a set order: fonts, panels and controls
 * first, saved state only when live, then sources and the list, then window size and scale, and
 * finally a 40 ms timer in live mode. The display panel hosts DSP pages made of DParam entries
 * whose get/set delegates read and write the engine's per-channel settings, with helpers that map
 * slider values to track positions and snap them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TelviRia
{
    // Digital mixer UI: draggable / resizable / dockable panels.
    internal partial class MixerForm : Form
    {
        /// <summary>
        /// Channel count for the per-strip arrays: indexes 0-7 map to engine inputs and 8-9 to
        /// engine outputs, as Dsp, Proc and StripPanel split them.
        /// </summary>
        const int NCH = 10;
        /// <summary>
        /// Design canvas size; AddPanel coordinates are in these units, and the constructor fits
        /// the window to at most 94% of the working-area width and 90% of its height at this aspect
        /// ratio.
        /// </summary>
        const float BW = 1400, BH = 930;

        /// <summary>
        /// These ids must equal each panel's index in the panels list, because BuildPanels adds
        /// them in exactly this order and SetBase and Geo index panels[id] directly.
        /// </summary>
        const int P_PROC = 0, P_SOFT = 1, P_DISP = 2, P_METER = 3, P_MON = 4, P_FX = 5, P_NAV = 6,
                  P_IN1 = 7, P_IN2 = 8, P_OUT = 9, P_BUS = 10;

        /// <summary>
        /// Page indexes; SetPage clamps against PageNames, and the page tabs are controls in P_DISP
        /// whose Idx matches one of these values.
        /// </summary>
        const int PG_SRC = 0, PG_ROUTE = 1, PG_GAIN = 2, PG_EQ = 3, PG_XO = 4, PG_DLY = 5, PG_PH = 6, PG_DYN = 7;

        readonly bool live;
        readonly Engine eng = new Engine();
        /// <summary>
        /// Starts at the design size; Area is derived from these, so changing them only moves
        /// panels after Relayout runs.
        /// </summary>
        float LW = BW, LH = BH;            // logical canvas size

        readonly List<Ctl> ctls = new List<Ctl>();
        readonly List<Panel> panels = new List<Panel>();
        /// <summary>
        /// Holds panel ids rather than list positions; ResetLayout rebuilds it in id order.
        /// </summary>
        readonly List<int> zOrder = new List<int>();        // draw order, last = topmost
        readonly List<ListItem> items = new List<ListItem>();
        List<DevInfo> capDevs = new List<DevInfo>(), renDevs = new List<DevInfo>();
        List<AppInfo> apps = new List<AppInfo>();
        float ox, oy, sc = 1f;
        Bitmap baseBmp;
        bool dirty = true;

        int sel = 1;
        float listScroll, listTotal;
        RectangleF dBezel, dScreen, listRect, infoRect, latRect, clockRect, btnRefresh, btnRename;
        float dFooterTop;
        /// <summary>
        /// Fixed canvas rectangles in the strip above Area, which starts at y 52, so no panel can
        /// cover these buttons.
        /// </summary>
        readonly RectangleF btnLayout = new RectangleF(300, 12, 96, 22);
        readonly RectangleF btnLock = new RectangleF(402, 12, 120, 22);

        bool locked = false;
        RectangleF btnFixDefault, btnExcl, btnWinName;
        string leakDevice = "";
        ContextMenuStrip layoutMenu;

        int hoverPanel = -1;
        readonly float[] lv = new float[NCH];
        readonly float[] lvL = new float[2], lvR = new float[2];
        string statusSig = "";
        string shownLat = "", shownClock = "";
        readonly int[] shownStrip = new int[NCH];
        readonly int[] shownMain = new int[4];
        /// <summary>
        /// MaxValue keeps any comparison against the current time false until a real time is
        /// stored.
        /// </summary>
        DateTime saveAt = DateTime.MaxValue;
        readonly Timer timer;
        int tickN;
        bool demo;

        // -------------------------------------------------------- Layar Utama – tab kontrol DSP
        int page;                 // PG_SRC..PG_DYN
        RectangleF pageRect, eqGraph, xoGraph, gainMeter, gainText, grLeft, grRight;
        DParam dragParam;
        readonly List<DParam> dps = new List<DParam>();
        int eqBand = 1, dragEqBand = -1;
        readonly float[] lvPre = new float[NCH], holdPre = new float[NCH];
        readonly int[] holdTicks = new int[NCH];
        string shownPageDyn = "";
        string toast = ""; DateTime toastUntil;
        int curP;

        /// <summary>
        /// dragEdges holds an OR of the EL, ER, ET and EB flags below, naming which panel edges a
        /// resize moves.
        /// </summary>
        Ctl drag; float dragOff, dragY0, dragV0; int dragEdges, dragPanel = -1;
        PointF dragStart; RectangleF dragRect0;
        readonly List<Panel> lnk = new List<Panel>();             // linked-move group
        readonly List<int> lnkSide = new List<int>();             // EL|ER|ET|EB of that group
        readonly List<RectangleF> lnk0 = new List<RectangleF>();

        const float SNAP = 9, GAP = 6;   // px (canvas) within which edges lock; gap to keep between panels
        /// <summary>
        /// Bit flags, so a corner drag combines two of them, for example EL | ET = 5 for the
        /// top-left corner.
        /// </summary>
        const int EL = 1, ER = 2, ET = 4, EB = 8;

        Font fTiny, fScale, fSmall, fBtn, fLcdTag, fLcdName, fNorm, fHead, fBig, fBrand, fModel;

        readonly StringFormat sfC = new StringFormat(), sfL = new StringFormat(), sfR = new StringFormat();
        readonly StringFormat sfWrap = new StringFormat(), sfWrapC = new StringFormat();

        /// <summary>
        /// Brush cache keyed by the colour's ARGB integer, filled lazily by B.
        /// </summary>
        readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();

        public MixerForm(bool live)
        {
            this.live = live;
            Text = "TelviRia v3.9.24112026 — Digital Audio Mixer";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoScaleMode = AutoScaleMode.None;
            BackColor = cBg;
            MinimumSize = new Size(820, 560);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            InitFonts();
            BuildPanels();
            BuildCtls();
            if (live) LoadState();
            RefreshSources();
            BuildList();
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Example: a 1920 by 1040 working area gives min(1920*0.94/1400 = 1.289, 1040*0.9/930
            // = 1.006) = 1.006, so the client area becomes about 1409 by 936.
            float fit = Math.Min(wa.Width * 0.94f / BW, wa.Height * 0.9f / BH);
            ClientSize = new Size((int)(BW * fit), (int)(BH * fit));
            StartPosition = FormStartPosition.CenterScreen;
            if (live) WindowState = FormWindowState.Maximized;
            if (live) leakDevice = CA.DefaultPlaybackVirtual();
            UpdateScale();
            // timer is readonly and created only in live mode, so it stays null for a non-live
            // form.
            if (live) { timer = new Timer(); timer.Interval = 40; timer.Tick += OnTick; timer.Start(); }
        }

        /// <summary>
        /// Builds an opaque colour from a 0xRRGGBB integer; for example 0x336699 gives red 51,
        /// green 102, blue 153.
        /// </summary>
        static Color Hex(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); }
        static Color A(Color c, int a) { return Color.FromArgb(a, c); }
        static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
        /// <summary>
        /// Returns one shared brush per ARGB value, so callers must not dispose the returned brush
        /// or change its colour.
        /// </summary>
        SolidBrush B(Color c) {
            int key = c.ToArgb();
            SolidBrush b;
            if (!brushes.TryGetValue(key, out b)) { b = new SolidBrush(c); brushes[key] = b; }
            return b;
        }

        void InitFonts()
        {
            // Sizes are in pixel units, so text scales with the Graphics transform along with the
            // rest of the canvas rather than with the font's point size.
            fTiny = new Font("Segoe UI", 8.5f, FontStyle.Bold, GraphicsUnit.Pixel);
            fScale = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Pixel);
            fSmall = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Pixel);
            fBtn = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
            fLcdTag = new Font("Segoe UI", 9.5f, FontStyle.Bold, GraphicsUnit.Pixel);
            fLcdName = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
            fNorm = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
            fHead = new Font("Segoe UI", 12.5f, FontStyle.Bold, GraphicsUnit.Pixel);
            fBig = new Font("Segoe UI", 21f, FontStyle.Bold, GraphicsUnit.Pixel);
            fBrand = new Font("Segoe UI", 23f, FontStyle.Bold, GraphicsUnit.Pixel);
            fModel = new Font("Segoe UI", 22f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
            // sfC, sfL and sfR are single-line and vertically centred with ellipsis trimming; the
            // two wrap formats allow several lines and trim at word boundaries.
            sfC.Alignment = StringAlignment.Center; sfC.LineAlignment = StringAlignment.Center; sfC.Trimming = StringTrimming.EllipsisCharacter; sfC.FormatFlags = StringFormatFlags.NoWrap;
            sfL.Alignment = StringAlignment.Near; sfL.LineAlignment = StringAlignment.Center; sfL.Trimming = StringTrimming.EllipsisCharacter; sfL.FormatFlags = StringFormatFlags.NoWrap;
            sfR.Alignment = StringAlignment.Far; sfR.LineAlignment = StringAlignment.Center; sfR.Trimming = StringTrimming.EllipsisCharacter; sfR.FormatFlags = StringFormatFlags.NoWrap;
            sfWrap.Alignment = StringAlignment.Near; sfWrap.LineAlignment = StringAlignment.Near; sfWrap.Trimming = StringTrimming.EllipsisWord;
            sfWrapC.Alignment = StringAlignment.Center; sfWrapC.LineAlignment = StringAlignment.Center; sfWrapC.Trimming = StringTrimming.EllipsisWord;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try { int on = 1; Native.DwmSetWindowAttribute(Handle, 20, ref on, 4); } catch { }   // immersive dark title bar
        }

        // ------------------------------------------------------------------ editable layout
        RectangleF Area { get { return new RectangleF(6, 52, LW - 12, LH - 58); } }

        /// <summary>
        /// Expresses r as fractions of a; for example a = (10,20,100,200) and r = (60,70,50,100)
        /// give (0.5,0.25,0.5,0.5), and Denorm maps that back exactly.
        /// </summary>
        static RectangleF Norm(RectangleF r, RectangleF a)
        { return new RectangleF((r.X - a.X) / a.Width, (r.Y - a.Y) / a.Height, r.Width / a.Width, r.Height / a.Height); }
        static RectangleF Denorm(RectangleF n, RectangleF a)
        { return new RectangleF(a.X + n.X * a.Width, a.Y + n.Y * a.Height, n.Width * a.Width, n.Height * a.Height); }

        /// <summary>
        /// Top-row panels default to y 52 with height 330 and bottom-row panels to y 388 with
        /// height 536, so the rows sit 6 units apart (52+330 = 382) and the bottom row ends at 924,
        /// 6 units above BH.
        /// </summary>
        void AddPanel(int id, string title, bool flex, float dw, float dh, float x, float w, bool topRow)
        {
            float dy = topRow ? 52 : 388, dh2 = topRow ? 330 : 536;
            var p = new Panel { Id = id, Title = title, Flex = flex, Design = new SizeF(dw, dh) };
            if (id == P_DISP) p.MinBody = new SizeF(420, 276);
            else if (id == P_OUT) p.MinBody = new SizeF(172, 330);
            else if (flex) p.MinBody = new SizeF(340, 330);
            else p.MinBody = new SizeF(Math.Max(30, dw * 0.4f), Math.Max(60, dh * 0.4f));
            p.DefaultN = Norm(new RectangleF(x, dy, w, dh2), BaseArea);
            p.OldN = Norm(new RectangleF(x, topRow ? 52 : 356, w, topRow ? 298 : 568), BaseArea); // old layout geometry -> migration
            p.N = p.DefaultN;
            // Appending the id makes the initial draw order equal to creation order, with the last
            // panel drawn on top.
            panels.Add(p); zOrder.Add(id);
        }

        /// <summary>
        /// Calls must stay in P_ id order; x positions leave a 6-unit gap between neighbours, for
        /// example Processing ends at 346 and Softkeys starts at 352.
        /// </summary>
        void BuildPanels()
        {
            AddPanel(P_PROC, "Processing", false, 340, 274, 6, 340, true);
            AddPanel(P_SOFT, "Softkeys", false, 36, 266, 352, 36, true);
            AddPanel(P_DISP, "Layar Utama", true, 622, 276, 394, 622, true);
            AddPanel(P_METER, "Meter", false, 98, 260, 1022, 98, true);
            AddPanel(P_MON, "Monitor", false, 92, 252, 1126, 92, true);
            AddPanel(P_FX, "FX & Mute", false, 170, 240, 1224, 170, true);
            AddPanel(P_NAV, "Nav", false, 70, 462, 6, 70, false);
            AddPanel(P_IN1, "Input 1 - 4", true, 456, 514, 82, 456, false);
            AddPanel(P_IN2, "Input 5 - 8", true, 456, 514, 544, 456, false);
            AddPanel(P_OUT, "Main Output", true, 230, 514, 1006, 230, false);
            AddPanel(P_BUS, "Bus & Mix", false, 152, 510, 1242, 152, false);
        }

        /// <summary>
        /// Converts a canvas rectangle into a panel's stored fractions only; Rect and contents
        /// change after the next Relayout.
        /// </summary>
        void SetBase(int id, float x, float y, float w, float h)
        {
            panels[id].N = Norm(new RectangleF(x, y, w, h), BaseArea);
        }

        /// <summary>
        /// Restores every default rectangle and visibility, rebuilds z-order in id order, and
        /// relayouts before the layout is marked for saving and repainted.
        /// </summary>
        void ResetLayout()
        {
            foreach (var p in panels) { p.N = p.DefaultN; p.Visible = true; }
            zOrder.Clear();
            foreach (var p in panels) zOrder.Add(p.Id);
            Relayout(); MarkSave(); dirty = true; Invalidate();
        }

        void Relayout()
        {
            // Area is read from the current LW and LH, so every panel rectangle follows the canvas
            // size.
            RectangleF a = Area;
            foreach (var p in panels)
            {
                p.Rect = Denorm(p.N, a);
                LayoutPanel(p);
            }
        }

        /// <summary>
        /// Flexible panels keep scale 1 with their origin at the body corner and position controls
        /// themselves; fixed panels are drawn from their design size through S, Tx and Ty.
        /// </summary>
        void LayoutPanel(Panel p)
        {
            RectangleF body = p.Body;
            if (p.Flex)
            {
                p.S = 1f; p.Tx = body.X; p.Ty = body.Y;
                if (p.Id == P_DISP) { LayoutDisplay(body.Width, body.Height); return; }
                LayoutStrips(p);
                return;
            }
            // Fits the design box into the body; for example a 340 by 274 design in a 300 by 250
            // body gives min(0.882, 0.912) = 0.882.
            float s = Math.Min(body.Width / p.Design.Width, body.Height / p.Design.Height);
            s = Math.Max(0.2f, Math.Min(1.6f, s));
            p.S = s;
            p.Tx = body.X + (body.Width - p.Design.Width * s) / 2f;
            // Vertical centring is capped at 8 units, so a 400-high body showing 274 units of
            // content puts it 8 below the top instead of 63.
            p.Ty = body.Y + Math.Min((body.Height - p.Design.Height * s) / 2f, 8f);
        }

        // ---------------------------------------------------------------- editable strip layout
        static int StripPanel(int ch)
        {
            // Channels 0-3 belong to Input 1-4, 4-7 to Input 5-8, and 8 and above to Main Output.
            return ch < 4 ? P_IN1 : (ch < 8 ? P_IN2 : P_OUT);
        }

        /// <summary>
        /// Splits a strip panel's body into equal columns, four for inputs and two for outputs, in
        /// body-local units; for example a 452-wide body gives W = 112, and channel 2 gets X0 =
        /// 226, Cx = 282 and Sx = 274.
        /// </summary>
        StripGeo Geo(int ch)
        {
            int pid = StripPanel(ch);
            var body = panels[pid].Body;
            int per = (pid == P_OUT) ? 2 : 4;
            int first = (pid == P_IN1) ? 0 : ((pid == P_IN2) ? 4 : 8);
            var g = new StripGeo();
            g.W = (body.Width - 4) / per;
            g.X0 = 2 + (ch - first) * g.W;
            g.Cx = g.X0 + g.W / 2f;
            g.Sx = g.Cx - 8;
            g.H = body.Height;
            g.FTop = 212; g.FBot = body.Height - 30;
            g.MTop = 208; g.MBot = body.Height - 26;
            return g;
        }

        /// <summary>
        /// Linear mapping of a 0..1 value onto the fader travel; with a 500-high body FBot is 470,
        /// so v = 0.5 gives y = 470 - 0.5*258 = 341; FaderVal inverts it without clamping.
        /// </summary>
        float FaderY(int ch, float v) { var g = Geo(ch); return g.FBot - v * (g.FBot - g.FTop); }
        float FaderVal(int ch, float y) { var g = Geo(ch); return (g.FBot - y) / (g.FBot - g.FTop); }
        RectangleF StripMeter(int ch) { var g = Geo(ch); return new RectangleF(g.Cx + 26, g.MTop, 8, g.MBot - g.MTop); }
        RectangleF StripLeds(int ch) { var g = Geo(ch); return new RectangleF(g.Cx - 22, 159, 44, 16); }
        /// <summary>
        /// Roughly one meter segment per 10.1 units with at least 12; a 500-high body spans 266
        /// units and gets 26 segments.
        /// </summary>
        int StripSegN(int ch) { var g = Geo(ch); return Math.Max(12, (int)Math.Round((g.MBot - g.MTop) / 10.1f)); }

        /// <summary>
        /// Four fixed meter columns in the Meter panel's design space; c must be 0..3 or the array
        /// lookup throws.
        /// </summary>
        static RectangleF MeterCol(int c)
        {
            float[] x = { 8, 21, 39, 52 };
            return new RectangleF(x[c], 20, 11, 222);
        }

        /// <summary>
        /// Ten equal cells across the screen footer, one per channel k in 0..9, each inset 9 units
        /// per side; depends on dScreen and dFooterTop from LayoutDisplay.
        /// </summary>
        RectangleF MiniMeter(int k)
        {
            float w = (dScreen.Width - 8) / 10f;
            return new RectangleF(dScreen.X + 4 + k * w + 9, dFooterTop + 2, w - 18, 24);
        }

        /// <summary>
        /// Only this panel's channel controls (Ch &gt;= 0) are placed; widths are capped so narrow
        /// columns still keep a margin, and SEL sits at y 112 above the other button at 138.
        /// </summary>
        void LayoutStrips(Panel p)
        {
            foreach (var c in ctls)
            {
                if (c.Pid != p.Id || c.Ch < 0) continue;
                var g = Geo(c.Ch);
                if (c.Kind == Ctl.BTN)
                {
                    float w = Math.Min(60, g.W - 28);
                    c.R = new RectangleF(g.Cx - w / 2, c.Label == "SEL" ? 112 : 138, w, 20);
                }
                else if (c.Kind == Ctl.MUTE)
                {
                    float w = Math.Min(72, g.W - 20);
                    c.R = new RectangleF(g.Cx - w / 2, 78, w, 26);
                }
                else if (c.Kind == Ctl.FADER)
                    c.R = new RectangleF(g.Sx - 22, 198, 44, g.H - 16 - 198);
                else if (c.Kind == Ctl.LCD)
                    c.R = new RectangleF(g.X0 + 6, 20, g.W - 12, 50);
            }
        }

        // ----------------------------------------------------------------- Layar Utama
        void LayoutDisplay(float W, float H)
        {
            dBezel = new RectangleF(4, 2, W - 8, H - 48);
            dScreen = new RectangleF(dBezel.X + 8, dBezel.Y + 8, dBezel.Width - 16, dBezel.Height - 16);
            dFooterTop = dScreen.Bottom - 44;
            // Info-panel width is 42% of the usable width but at least 230, then capped so the
            // list keeps 150 units: pw = 600 gives iw 252 and list 348, pw = 350 gives iw 200 and
            // list 150, and below pw 300 iw stays at 150.
            float top = dScreen.Y + 27, h = dFooterTop - 5 - top;
            float pw = dScreen.Width - 14;
            float iw = Math.Max(230, pw * 0.42f);
            if (iw > pw - 150) iw = Math.Max(150, pw - 150);
            listRect = new RectangleF(dScreen.X + 4, top, pw - iw, h);
            infoRect = new RectangleF(listRect.Right + 6, top, iw, h);
            latRect = new RectangleF(infoRect.Right - 118, infoRect.Y + 63, 110, 16);
            clockRect = new RectangleF(dScreen.Right - 60, dScreen.Y + 2, 54, 20);
            btnRefresh = new RectangleF(infoRect.Right - 90, infoRect.Bottom - 40, 82, 17);
            btnRename = new RectangleF(infoRect.Right - 90, infoRect.Bottom - 20, 82, 17);
            // tab & kontrol halaman DSP = area daftar + info
            pageRect = RectangleF.FromLTRB(listRect.X, listRect.Y, infoRect.Right, listRect.Bottom);
            // Example: a body 622 wide gives eight tabs of 76.75 units, each holding a 54-wide
            // button.
            float tw = (W - 8) / 8f, bw = Math.Min(54, tw - 10);   // page tabs under the bezel
            foreach (var c in ctls)
                if (c.Pid == P_DISP && c.Idx >= 0)
                    c.R = new RectangleF(4 + c.Idx * tw + (tw - bw) / 2f, dBezel.Bottom + 8, bw, 15);
            // Run last because both depend on the list and page rectangles just computed.
            ClampScroll();
            BuildPage();
        }

        /// <summary>
        /// Inputs use the channel index directly, outputs use ch - 8, so only 0..9 are valid here.
        /// </summary>
        ChanDsp Dsp(int ch) { return ch < 8 ? eng.Ins[ch].Dsp : eng.Outs[ch - 8].Dsp; }
        ChanProc Proc(int ch) { return ch < 8 ? eng.Ins[ch].Proc : eng.Outs[ch - 8].Proc; }

        int ClipCount(int ch) { return ch < 8 ? eng.Ins[ch].Clips : eng.Outs[ch - 8].Clips; }
        void ResetClips(int ch) { if (ch < 8) eng.Ins[ch].Clips = 0; else eng.Outs[ch - 8].Clips = 0; }

        // each meter cell, with its formatted reading below it (footer)
        RectangleF FooterCell(int k) { var r = MiniMeter(k); return new RectangleF(r.X - 8, dFooterTop, r.Width + 16, 42); }

        /// <summary>
        /// Returns row i of a fixed-height stack; for example y 100, rh 20 and i 3 give a row
        /// starting at y 160.
        /// </summary>
        static RectangleF Rw(float x, float y, float w, float rh, int i)
        { return new RectangleF(x, y + i * rh, w, rh); }

        /// <summary>
        /// The plus sign appears only above 0.05, so 2 prints "+2.0 dB" and 0.03 prints "0.0 dB".
        /// </summary>
        static string FmtDb(float v) { return (v > 0.05f ? "+" : "") + v.ToString("0.0", CultureInfo.InvariantCulture) + " dB"; }
        static string FmtDbfs(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture) + " dB"; }
        /// <summary>
        /// 250 prints "250 Hz", 1500 prints "1.50 kHz" and 12000 prints "12.0 kHz", trading a
        /// decimal for the extra digit.
        /// </summary>
        static string FmtHz(float v) { return v >= 1000f ? (v / 1000f).ToString(v >= 10000f ? "0.0" : "0.00", CultureInfo.InvariantCulture) + " kHz" : v.ToString("0", CultureInfo.InvariantCulture) + " Hz"; }
        static string FmtMs(float v) { return v.ToString(v < 10f ? "0.0" : "0", CultureInfo.InvariantCulture) + " ms"; }
        /// <summary>
        /// Also shows the distance sound travels at 0.343 m per ms, so 10 prints "10.0 ms · 3.43
        /// m".
        /// </summary>
        static string FmtDelay(float v) { return v.ToString("0.0", CultureInfo.InvariantCulture) + " ms · " + (v * 0.343f).ToString("0.00", CultureInfo.InvariantCulture) + " m"; }

        void SetPage(int pg)
        {
            // Out-of-range pages are clamped, and only the matching tab control is left switched
            // on.
            page = Math.Max(0, Math.Min(PageNames.Length - 1, pg));
            foreach (var c in ctls)
                if (c.Pid == P_DISP && c.Idx >= 0) c.On = c.Idx == page;
            // Drops any slider or EQ-band drag and empties the cached shownPageDyn string, because
            // the old page's parameters no longer exist after BuildPage.
            dragParam = null; dragEqBand = -1; shownPageDyn = "";
            BuildPage();
            dirty = true; Invalidate();
        }

        void Toast(string s) { Toast(s, 3.5); }
        void Toast(string s, double seconds)
        {
            toast = s;
            toastUntil = DateTime.Now.AddSeconds(seconds);
            dirty = true; Invalidate();
        }

        void DrawToast(Graphics g)
        {
            // Nothing is drawn once the message is empty or its time has passed; messages longer
            // than 90 characters get a taller box for wrapped text.
            if (toast.Length == 0 || DateTime.Now >= toastUntil) return;
            float h = toast.Length > 90 ? 36 : 22;
            var r = new RectangleF(pageRect.X + 8, pageRect.Bottom - h - 6, pageRect.Width - 16, h);
            FillRR(g, B(Hex(0x0D2B29)), r, 4);
            StrokeRR(g, A(cTeal, 170), 1, r, 4);
            g.DrawString(toast, fSmall, B(Color.White), RectangleF.Inflate(r, -6, -2), sfWrapC);
        }

        // ---------------------------------------------------------------- virtual cable outputs
        bool OutVirtual(int o)
        {
            var oc = eng.Outs[o];
            if (oc.DeviceId == null) return false;
            return VirtualMic.IsVirtual(oc.Adapter) || VirtualMic.IsVirtual(oc.Resolved) || VirtualMic.IsVirtual(oc.DeviceName);
        }

        string MicForOut(int o)
        {
            var oc = eng.Outs[o];
            // Prefers the device actually opened over the configured one, and falls back to
            // guessing a name when no matching capture device is found.
            string id = oc.ActiveDeviceId.Length > 0 ? oc.ActiveDeviceId : (oc.DeviceId ?? "");
            string mic = VirtualMic.MicFor(id, renDevs, capDevs);
            return mic.Length > 0 ? mic : VirtualMic.GuessMicName(oc.Resolved.Length > 0 ? oc.Resolved : oc.DeviceName);
        }

        /// <summary>
        /// Re-opening the same device through SetOutput makes the new exclusive setting take
        /// effect; with no device it is only stored and saved.
        /// </summary>
        void ToggleExclusive(int o)
        {
            var oc = eng.Outs[o];
            oc.Exclusive = !oc.Exclusive;
            if (oc.DeviceId != null) eng.SetOutput(o, oc.DeviceId, oc.DeviceName);
            MarkSave();
            Toast(oc.Exclusive
                ? "HANYA TELVIRIA: ON - aplikasi lain tidak bisa memutar suara ke " + ChName(8 + o) + ". Yang masuk ke Discord hanya dari TelviRia."
                : "HANYA TELVIRIA: OFF - aplikasi lain juga bisa memutar suara ke perangkat ini.", 8);
        }

        void OpenSoundSettings()
        {
            // Launch failures are swallowed, so the guidance message is shown even when the panel
            // does not open.
            try { Process.Start("control.exe", "mmsys.cpl,,0"); } catch { }
            Toast("Tab Playback: klik kanan Headphones / Speakers kamu → Set as Default Device. Jangan jadikan CABLE Input sebagai default, supaya suara desktop tidak ikut masuk ke Discord.", 16);
        }

        void OpenRenameInWindows(int o)
        {
            try { Process.Start("control.exe", "mmsys.cpl,,1"); } catch { }
            Toast("Tab Recording: klik kanan \"" + MicForOut(o) + "\" → Properties → ganti nama jadi TelviRia → OK, lalu buka ulang Discord.", 16);
        }

        void OpenInstallPage()
        {
            // Opens the page in the default browser; a failure is ignored and the step-by-step
            // message stays up for 14 seconds.
            try { Process.Start("https://vb-audio.com/Cable/"); } catch { }
            Toast("Unduh VB-CABLE (gratis) → ekstrak ZIP → klik kanan VBCABLE_Setup_x64.exe → Run as administrator → Install Driver → restart laptop. Setelah itu buka TelviRia dan klik REFRESH.", 14);
        }

        // ---------------------------------------------------------------- page parameters
        DParam AddP(int type, RectangleF r, string label)
        {
            var d = new DParam { Type = type, R = r, Label = label ?? "" };
            dps.Add(d);
            return d;
        }

        DParam PText(RectangleF r, string text, Color c)
        {
            var d = AddP(DParam.LABEL, r, text); d.Color = c; return d;
        }

        DParam PSlider(RectangleF r, string label, float min, float max, float def, float step, bool log, Func<float> get, Action<float> set, Func<float, string> fmt)
        {
            var d = AddP(DParam.SLIDER, r, label);
            d.Min = min; d.Max = max; d.Def = def; d.Step = step; d.Log = log;
            d.Get = get; d.Set = set; d.Fmt = fmt;
            return d;
        }

        DParam PToggle(RectangleF r, string label, Func<bool> get, Action<bool> set)
        {
            var d = AddP(DParam.TOGGLE, r, label); d.GetB = get; d.SetB = set; return d;
        }

        DParam PChoice(RectangleF r, string label, string[] opts, Func<int> get, Action<int> set)
        {
            var d = AddP(DParam.CHOICE, r, label); d.Options = opts; d.GetI = get; d.SetI = set; return d;
        }

        DParam PButton(RectangleF r, string label, Action click)
        {
            var d = AddP(DParam.BUTTON, r, label); d.Click = click; return d;
        }

        /// <summary>
        /// Compact slider with fixed 56-unit label and 62-unit value columns and a dim flag for
        /// inactive settings.
        /// </summary>
        DParam Sl(RectangleF r, string label, float min, float max, float def, float step, bool log, Func<float> get, Action<float> set, Func<float, string> fmt, bool dim)
        {
            var d = PSlider(r, label, min, max, def, step, log, get, set, fmt);
            d.LabelW = 56; d.ValueW = 62; d.Dim = dim;
            return d;
        }

        RectangleF Track(DParam d)
        {
            var r = d.R;
            // Example: R = (0,0,300,20) gives a track from x 56 to 232, 176 wide and 6 high at y
            // 7; the width never drops below 10.
            float x0 = r.X + d.LabelW, x1 = r.Right - d.ValueW - 6;
            return new RectangleF(x0, r.Y + r.Height / 2f - 3, Math.Max(10, x1 - x0), 6);
        }

        static float NormVal(DParam d, float v)
        {
            // Log mode needs Min > 0 and clamps values below Min to 0; with Min 20 and Max 20000,
            // 632 maps to about 0.5. Linear mode is not clamped.
            if (d.Log) return (float)(Math.Log(Math.Max(v, d.Min) / d.Min) / Math.Log(d.Max / d.Min));
            return (v - d.Min) / (d.Max - d.Min);
        }

        static float SnapVal(DParam d, float v)
        {
            v = Math.Max(d.Min, Math.Min(d.Max, v));
            if (d.Log)
            {
                // Log values are rounded to three significant digits, so 1234.5 uses q = 10 and
                // becomes 1230; linear values round to Step, so 2.3 with Step 0.5 becomes 2.5.
                double q = Math.Pow(10, Math.Floor(Math.Log10(v)) - 2);
                v = (float)(Math.Round(v / q) * q);
            }
            else if (d.Step > 0f) v = (float)(Math.Round(v / d.Step) * d.Step);
            // Clamped again because rounding can push a value just past Min or Max.
            return Math.Max(d.Min, Math.Min(d.Max, v));
        }
    }
}
