/*
 * Builds the mixer's per-page widgets, maps flat channel numbers onto the engine's input and
 * output channels, and saves and restores settings and panel layout in a key=value file. It also
 * fills a demo state without audio, rebuilds the source/device picker list for the selected
 * channel, and hit-tests the stacked panels. Channel numbers 0–7 address eng.Ins and 8 and up
 * address eng.Outs, a split every accessor here repeats. Edits call MarkSave, which only moves the
 * saveAt deadline; SaveState writes the file. LoadState fills the engine first and calls SetPage
 * last.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Globalization;

namespace TelviRia
{
    internal partial class MixerForm : Form
    {
        // --------------------------------------------------------------------
        // susun widget per-halaman
        // --------------------------------------------------------------------
        void BuildCtls()
        {
            // Clearing first lets the method be called again without duplicating controls.
            ctls.Clear();

            // curP is set before each group of Add calls, so moving a call across one of these
            // assignments changes the page the control is built under.
            curP = P_PROC;
            for (int i = 0; i < 4; i++)
            {
                // Four columns 80 units apart, centred at 42, 122, 202 and 282; the LED starts at
                // cx - 13 with width 26, so it sits centred over its knob.
                float cx = 42 + i * 80;
                Ctl tg = Add(Ctl.LED, cx - 13, 19, 26, 10, "");
                Ctl gn = AddKnob(cx, 54, 19, 0.50f, false);
                BindTop(i, tg, gn);
                Ctl eqOn = Add(Ctl.LED, cx + 12, 96, 20, 9, "");
                Ctl kw = AddKnob(cx, 140, 15, 0.50f, false);
                Ctl kf = AddKnob(cx, 187, 15, 0.50f, false);
                Ctl kg = AddKnob(cx, 234, 15, 0.50f, false);
                BindPeq(i, eqOn, kw, kf, kg);
            }

            curP = P_SOFT;
            for (int i = 0; i < 5; i++)
            {
                // Slots 0–3 are numbered "1" to "4" and the fifth gets a dot glyph and the red
                // accent.
                string txt = (i < 4) ? (i + 1).ToString() : "●";
                Ctl o = Add(Ctl.BTN, 4, 20 + i * 38, 28, 24, txt);
                if (i == 4) o.Accent = cRed;
            }
            // Knob below the five buttons; the last button's top is at 20 + 4 * 38 = 172.
            AddKnob(18, 236, 14, 0.50f, false);

            curP = P_DISP;
            for (int i = 0; i < PageNames.Length; i++)
            {
                // One tab per entry of PageNames, created at 0,0 with no text; Caption carries the
                // name and Idx the page index.
                Ctl t = Add(Ctl.BTN, 0, 0, 54, 15, "");
                t.Caption = PageNames[i];
                // A radius of half the 15-unit height rounds the ends into a pill.
                t.Radius = 7.5f;
                t.Idx = i;
                // Only the first tab starts switched on.
                t.On = (i == 0);
            }

            curP = P_MON;
            AddKnob(46, 130, 17, 0.40f, false);
            // This is the only knob in this method built with the final argument true.
            AddKnob(46, 210, 30, 0.50f, true);

            curP = P_FX;
            {
                string[] labels = { "FX 1", "FX 2", "FX 3", "FX 4", "MUTE 1", "MUTE 2", "MUTE 3",
                    "MUTE 4", "TAP", "ALT" };
                for (int j = 0; j < labels.Length; j++)
                {
                    // Two-column grid: even j at x 12 and odd j at x 90, with rows 48 apart; j = 5
                    // ("MUTE 2") lands at x 90, y 106.
                    Ctl c = Add(Ctl.BTN, 12 + (j % 2) * 78, 10 + (j / 2) * 48,
                                70, 26, labels[j]);
                    // Slots 4–7 (the MUTE buttons) get red, and slots 0–3 get the blue accent.
                    if (j >= 4 && j < 8) c.Accent = cRed;
                    if (j < 4) c.Accent = Hex(0x3FA9FF);
                }
            }

            curP = P_NAV;   // UTILITAS: RESET / FREEZE / LAYER A/B
            {
                string[] labels = { "HOME", "PFL", "COPY", "PASTE", "RESET", "FREEZE",
                    "LAYER A", "LAYER B" };
                for (int j = 0; j < labels.Length; j++)
                {
                    // Single column with a 58-unit pitch; the last button (j = 7) sits at y 420.
                    Ctl c = Add(Ctl.BTN, 6, 14 + j * 58, 58, 28, labels[j]);
                    // Indices 2–4 are COPY, PASTE and RESET in red; 6 and 7 are the two LAYER
                    // buttons in green.
                    if (j >= 2 && j <= 4) c.Accent = cRed;
                    if (j >= 6) c.Accent = cGreen;
                }
            }

            curP = P_BUS;  // ROUTING
            string[] targets = { "MIX 1", "MIX 2", "MIX 3", "MIX 4", "ST 1", "ST 2", "ST 3", "LR",
                "GRP 1", "GRP 2", "GRP 3", "GRP 4", "MTX 1", "MTX 2", "DCA 1", "DCA 2" };
            for (int j = 0; j < targets.Length; j++)
            {
                // Sixteen targets in two columns of eight rows; j = 15 ("DCA 2") lands at x 80, y
                // 14 + 7 * 46 = 336, leaving room for the USER row at 476.
                Ctl c = Add(Ctl.BTN, 8 + (j % 2) * 72, 14 + (j / 2) * 46, 64, 26, targets[j]);
                c.Accent = Hex(0x3FA9FF);
            }
            Add(Ctl.BTN, 8, 476, 64, 26, "USER 1");
            Add(Ctl.BTN, 80, 476, 64, 26, "USER 2");

            // Per-strip
            for (int i = 0; i < NCH; i++)
            {
                // Each strip builds its five controls under its own panel and tags them with the
                // channel index through Ch.
                curP = StripPanel(i);
                // The 0,0,1,1 rectangles are placeholders, and Add's return value is used directly
                // to set Ch.
                Add(Ctl.FADER, 0, 0, 1, 1, "").Ch = i;
                Add(Ctl.MUTE, 0, 0, 1, 1, "MUTE").Ch = i;
                Ctl s = Add(Ctl.BTN, 0, 0, 1, 1, "SEL"); s.Ch = i; s.Accent = Hex(0x3FA9FF);
                Add(Ctl.BTN, 0, 0, 1, 1, "PFL").Ch = i;
                Add(Ctl.LCD, 0, 0, 1, 1, "").Ch = i;
            }
        }

        // ============================================================ akses kanal

        float GetFader(int ch)
        {
            // Channels 0–7 read input strips; 8 and up read output strip ch - 8, so channel 9
            // reads eng.Outs[1].
            return ch < 8 ? eng.Ins[ch].Fader : eng.Outs[ch - 8].Fader;
        }
        void SetFader(int ch, float v)
        {
            // The fader value is clamped to 0..1 and Gain is recomputed from it together, so the
            // two never disagree; LoadState relies on this when it restores faders.
            v = Clamp01(v);
            if (ch < 8) { eng.Ins[ch].Fader = v; eng.Ins[ch].Gain = Engine.FaderGain(v); }
            else { eng.Outs[ch - 8].Fader = v; eng.Outs[ch - 8].Gain = Engine.FaderGain(v); }
        }
        bool GetMute(int ch) { return ch < 8 ? eng.Ins[ch].Mute : eng.Outs[ch - 8].Mute; }
        void SetMute(int ch, bool m)
        {
            if (ch < 8) eng.Ins[ch].Mute = m; else eng.Outs[ch - 8].Mute = m;
        }
        string GetLabel(int ch) { return ch < 8 ? eng.Ins[ch].Label : eng.Outs[ch - 8].Label; }
        void SetLabel(int ch, string s)
        {
            if (ch < 8) eng.Ins[ch].Label = s; else eng.Outs[ch - 8].Label = s;
        }

        string ChTag(int ch)
        {
            // Outputs count from 1 after the eight inputs: channel 8 gives "OUT 1" and channel 9
            // gives "OUT 2".
            return ch < 8 ? "IN " + (ch + 1) : "OUT " + (ch - 7);
        }

        string ChStatus(int ch)
        {
            // mode demo: kanal 8 sengaja MATI sebagai contoh
            if (demo) return ch == 7 ? "OFF" : "LIVE";
            // The status strings are the codes StatusColor and StatusText translate.
            return ch < 8 ? eng.InStatus(ch) : eng.OutStatus(ch - 8);
        }

        string ChError(int ch)
        {
            return ch < 8 ? eng.InError(ch) : eng.OutError(ch - 8);
        }

        // nama tampilan kanal: label, atau nama sumber / perangkat
        string ChName(int ch)
        {
            // A non-empty user label always wins over the source or device name.
            string lbl = GetLabel(ch);
            if (!string.IsNullOrEmpty(lbl)) return lbl;
            if (ch < 8)
            {
                SourceSpec s = eng.Ins[ch].Src;
                // An input with no source shows a dash rather than an empty name.
                return s.Type == SrcType.None ? "—" : s.Name;
            }
            OutChan o = eng.Outs[ch - 8];
            // A null DeviceId means no output is assigned; an empty-string id still has a name, as
            // with the Windows default output.
            return o.DeviceId != null ? o.DeviceName : "—";
        }

        static string TypeTag(SrcType t)
        {
            switch (t)
            {
                case SrcType.Mic: return "MIC";
                case SrcType.Loopback: return "SYS";
                case SrcType.App: return "APP";
                case SrcType.SystemAll: return "ALL";
                // SrcType.None and any other unmatched type give an empty tag.
                default: return "";
            }
        }

        static string TypeLong(SrcType t)
        {
            switch (t)
            {
                case SrcType.Mic: return "Mikrofon / Input";
                case SrcType.Loopback: return "Suara Perangkat (Loopback)";
                case SrcType.App: return "Aplikasi";
                case SrcType.SystemAll: return "Semua Suara Sistem";
                default: return "Kosong";
            }
        }

        /// <summary>
        /// Maps the status codes from ChStatus to colours; any unrecognised code, including "OFF",
        /// falls through to grey.
        /// </summary>
        static Color StatusColor(string s)
        {
            if (s == "LIVE") return cGreen;
            if (s == "WAIT" || s == "START") return cAmber;
            if (s == "ERROR") return cRed;
            return Hex(0x5A606A);
        }

        static string StatusText(string s)
        {
            switch (s)
            {
                case "LIVE": return "AKTIF";
                case "WAIT": return "MENUNGGU";
                case "START": return "MEMULAI";
                case "ERROR": return "ERROR";
                // Every code not listed, "OFF" included, reads as off.
                default: return "MATI";
            }
        }

        // latensi kanal terpilih — kosong kalau belum jalan
        string LatencyText()
        {
            // Demo mode shows fixed figures: 2.7 ms for outputs and 6.4 ms for inputs.
            if (demo) return "DELAY " + (sel >= 8 ? "2.7 ms" : "6.4 ms");
            // Outputs that are not running get -1, and a negative value from InputLatency is
            // treated the same way: both produce an empty string.
            float ms = sel < 8 ? eng.InputLatency(sel)
                               : (eng.Outs[sel - 8].Running ? eng.Outs[sel - 8].BufferMs : -1f);
            // The invariant culture keeps a dot as separator, so 6.43 ms renders as "DELAY 6.4 ms"
            // on any locale.
            return ms < 0 ? "" : ("DELAY " + ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
        }

        // -------------------------------------------------- simpan / muat setelan

        void MarkSave()
        {
            // Each call pushes the deadline to 800 ms after now, so a burst of edits leaves a
            // single deadline 800 ms after the last one.
            saveAt = DateTime.Now.AddMilliseconds(800);
        }

        static string CfgPath
        {
            // Resolves to a TelviRia folder under the roaming application-data folder, with
            // telviria.cfg inside it.
            get { return Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TelviRia"), "telviria.cfg"); }
        }

        /// <summary>
        /// Up to five decimals, trailing zeros dropped and a dot separator: 0.75 gives "0.75" and
        /// 1/3 gives "0.33333".
        /// </summary>
        static string F(float v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Parses with the invariant culture to match F, and returns def for anything unparsable,
        /// so a corrupt value never throws.
        /// </summary>
        static float PF(string s, float def)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? v : def;
        }

        void SaveState()
        {
            // The pending deadline is cleared before the live check, so a save requested while not
            // live is dropped rather than retried.
            saveAt = DateTime.MaxValue;
            if (!live) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# TelviRia v3.9.24112026 settings");
                // Each input is written under an "inN." prefix (in1 to in8), with the source type
                // as its integer enum value.
                for (int k = 0; k < 8; k++)
                {
                    InChan c = eng.Ins[k];
                    string p = "in" + (k + 1) + ".";
                    sb.AppendLine(p + "type=" + (int)c.Src.Type);
                    sb.AppendLine(p + "id=" + c.Src.Id);
                    sb.AppendLine(p + "name=" + c.Src.Name);
                    sb.AppendLine(p + "label=" + c.Label);
                    sb.AppendLine(p + "fader=" + F(c.Fader));
                    sb.AppendLine(p + "mute=" + (c.Mute ? 1 : 0));
                    sb.AppendLine(p + "dsp=" + c.Dsp.Save());
                }
                for (int i = 0; i < 2; i++)
                {
                    OutChan o = eng.Outs[i];
                    string p = "out" + (i + 1) + ".";
                    sb.AppendLine(p + "id=" + (o.DeviceId == null ? "<none>" : o.DeviceId));
                    sb.AppendLine(p + "name=" + o.DeviceName);
                    sb.AppendLine(p + "label=" + o.Label);
                    sb.AppendLine(p + "fader=" + F(o.Fader));
                    sb.AppendLine(p + "mute=" + (o.Mute ? 1 : 0));
                    sb.AppendLine(p + "dsp=" + o.Dsp.Save());
                    sb.AppendLine(p + "excl=" + (o.Exclusive ? 1 : 0));
                }
                sb.AppendLine("ui.page=" + page);
                sb.AppendLine("layout.lock=" + (locked ? 1 : 0));
                // The z-order is a comma-separated list of panel ids, with the last id being the
                // panel drawn on top, as PanelAt reads it.
                sb.AppendLine("layout.z=" + string.Join(",", zOrder.ConvertAll(v => v.ToString()).ToArray()));
                foreach (Panel p in panels)
                    sb.AppendLine("layout.r" + p.Id + "=" + F(p.N.X) + "," + F(p.N.Y) + ","
                                  + F(p.N.Width) + "," + F(p.N.Height) + "," + (p.Visible ? 1 : 0));
                // Creates the settings folder if needed before writing; any I/O failure is
                // swallowed, so saving never interrupts the UI.
                Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
                File.WriteAllText(CfgPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        void LoadState()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(CfgPath))
                    foreach (var ln in File.ReadAllLines(CfgPath, Encoding.UTF8))
                    {
                        int e = ln.IndexOf('=');
                        // Splitting at the first '=' lets values contain '=' themselves; e > 0
                        // drops lines with an empty key, and a repeated key keeps its last value.
                        // Keys are trimmed but values are not.
                        if (e > 0 && !ln.StartsWith("#")) d[ln.Substring(0, e).Trim()] = ln.Substring(e + 1);
                    }
            }
            catch { }
            // Lookup helper that returns def for any missing key, so every setting has a fallback.
            Func<string, string, string> g = (key, def) =>
            { string v; return d.TryGetValue(key, out v) ? v : def; };

            // An empty dictionary covers both a missing file and a failed read; the first-run
            // defaults are then applied and a save is scheduled so the file gets created.
            if (d.Count == 0)
            {
                // pertama kali jalan: kanal 1 dibisukan
                eng.Ins[0].Mute = true;
                // sumber & perangkat = default Windows
                eng.SetSource(0, new SourceSpec(SrcType.Mic, "", "Mic Default Windows"));
                eng.SetOutput(0, "", "Output Default Windows");
                MarkSave();
                // Returning early leaves panel layout, z-order and page at their defaults.
                return;
            }

            for (int i = 0; i < 8; i++)
            {
                string p = "in" + (i + 1) + ".";
                InChan c = eng.Ins[i];
                c.Label = g(p + "label", "");
                // Goes through SetFader so the stored value is clamped and Gain is derived from
                // it; a missing or broken value falls back to 0.75.
                SetFader(i, PF(g(p + "fader", "0.75"), 0.75f));
                c.Mute = g(p + "mute", "0") == "1";
                int type; int.TryParse(g(p + "type", "0"), out type);
                // DSP settings are loaded before the source is attached.
                c.Dsp.Load(g(p + "dsp", ""));
                // Only type codes 1 to 4 reach SetSource; 0 (none) or any unknown number leaves
                // the input's source unchanged.
                if (type > 0 && type <= 4)
                    eng.SetSource(i, new SourceSpec((SrcType)type, g(p + "id", ""), g(p + "name", "")));
            }
            for (int i = 0; i < 2; i++)
            {
                string p = "out" + (i + 1) + ".";
                OutChan o = eng.Outs[i];
                o.Label = g(p + "label", "");
                SetFader(8 + i, PF(g(p + "fader", "0.75"), 0.75f));
                o.Mute = g(p + "mute", "0") == "1";
                string id = g(p + "id", "<none>");
                string dsp = g(p + "dsp", "");
                o.Dsp.Load(dsp);
                // When no excl key exists, exclusivity defaults on only if the saved device name
                // is recognised as virtual.
                o.Exclusive = g(p + "excl", VirtualMic.IsVirtual(g(p + "name", "")) ? "1" : "0") == "1";
                if (id != "<none>") eng.SetOutput(i, id, g(p + "name", ""));
            }
            locked = g("layout.lock", "0") == "1";

            foreach (Panel pn in panels)
            {
                string[] f = g("layout.r" + pn.Id, "").Split(',');
                if (f.Length == 5)
                {
                    var r = new RectangleF(PF(f[0], -1f), PF(f[1], -1f), PF(f[2], -1f), PF(f[3], -1f));
                    // The rectangle is in normalised 0..1 units; it is accepted only when it lies
                    // inside the unit square within a small tolerance and has a minimum size. PF's
                    // -1 fallback makes any unparsable field fail this test.
                    if (r.X >= -0.01f && r.Y >= -0.01f && r.Width > 0.01f && r.Height > 0.02f
                        && r.Right <= 1.01f && r.Bottom <= 1.01f)
                        pn.N = r;
                    // Visibility is applied even when the rectangle was rejected.
                    pn.Visible = f[4] != "0";
                }
                else
                {
                    // Without a five-field entry, a three-field "layout.pN" entry is accepted, and
                    // only its third field, visibility, is used.
                    string[] old = g("layout.p" + pn.Id, "").Split(',');
                    if (old.Length == 3) pn.Visible = old[2] != "0";
                }
            }

            var z = new List<int>();
            foreach (string s in g("layout.z", "").Split(','))
            {
                int t;
                // Keeps only in-range, first-occurrence ids; with five panels, "3,1,3,x,9" yields
                // [3, 1].
                if (int.TryParse(s, out t) && t >= 0 && t < panels.Count && !z.Contains(t)) z.Add(t);
            }
            foreach (Panel pn in panels)
                if (!z.Contains(pn.Id)) z.Add(pn.Id);
            zOrder.Clear();
            zOrder.AddRange(z);

            // tata-letak tersimpan yang masih sama dengan default lama → pakai default baru
            bool oldDefault = true, saved = false;
            foreach (Panel pn in panels)
            {
                // saved becomes true if any panel has a stored rectangle.
                if (g("layout.r" + pn.Id, "").Length > 0) saved = true;
                // A panel whose rectangle differs from OldN by more than 0.003 in any dimension
                // counts as user-customised.
                if (Math.Abs(pn.N.X - pn.OldN.X) > 0.003f || Math.Abs(pn.N.Y - pn.OldN.Y) > 0.003f
                    || Math.Abs(pn.N.Width - pn.OldN.Width) > 0.003f
                    || Math.Abs(pn.N.Height - pn.OldN.Height) > 0.003f)
                    oldDefault = false;
            }
            // When a saved layout matches OldN for every panel, all panels are switched to
            // DefaultN; a layout with even one customised panel is kept.
            if (saved && oldDefault)
                foreach (Panel pn in panels) pn.N = pn.DefaultN;

            int pg;
            // The page is applied last, after the channels and the layout are in place.
            if (int.TryParse(g("ui.page", "0"), out pg)) SetPage(pg);
        }

        // Mode demo: tampilan contoh tanpa audio.
        public void SetupDemo(bool customLayout)
        {
            // Uses page 0.
            SetupDemo(customLayout, 0);
        }

        public void SetupDemo(bool customLayout, int demoPage)
        {
            // Setting demo first makes ChStatus and LatencyText return their fixed demo values.
            demo = true;
            string[] nm = { "Mic Vokal", "Headset Mic", "Spotify", "Google Chrome", "Discord",
                "Speaker Laptop", "Semua Suara Sistem", "" };
            SrcType[] types = { SrcType.Mic, SrcType.Mic, SrcType.App, SrcType.App, SrcType.App,
                SrcType.Loopback, SrcType.SystemAll, SrcType.None };
            float[] fad = { 0.78f, 0.7f, 0.62f, 0.55f, 0.72f, 0.4f, 0.66f, 0.75f };
            for (int i = 0; i < 8; i++)
            {
                // Sources, names and fader positions are assigned directly without SetSource, so
                // no audio is started, and Gain is not recomputed as SetFader would do.
                eng.Ins[i].Src = new SourceSpec(types[i], "demo" + i, nm[i]);
                eng.Ins[i].Fader = fad[i];
            }
            eng.Ins[1].Mute = true;

            // Output 1 gets the empty id, the same id used for the default output in the list, and
            // output 2 gets a placeholder id.
            eng.Outs[0].DeviceId = ""; eng.Outs[0].DeviceName = "Headphone (Bluetooth)"; eng.Outs[0].Fader = 0.75f;
            eng.Outs[1].DeviceId = "x"; eng.Outs[1].DeviceName = "CABLE Input (VB-Audio)"; eng.Outs[1].Fader = 0.7f;

            // Levels
            float[] lvl = { 0.55f, 0f, 0.42f, 0.20f, 0.70f, 0.08f, 0.3f, 0f, 0.8f, 0.5f };
            // Meter values are written straight into the level arrays, one entry per strip.
            for (int i = 0; i < NCH; i++) lv[i] = lvl[i];
            lvL[0] = 0.82f; lvR[0] = 0.76f; lvL[1] = 0.5f; lvR[1] = 0.47f;

            foreach (Ctl b in ctls)
                if ((b.Kind == Ctl.LED && b.Pid == P_PROC && b.R.Y < 30 && b.R.X > 60)
                  || b.Caption == "ROUTING" || b.Label == "LAYER A" || b.Label == "MIX 1")
                    b.On = true;
            if (customLayout)
            {
                // The custom demo layout hides three panels and places the rest with SetBase.
                panels[P_FX].Visible = false; panels[P_SOFT].Visible = false; panels[P_NAV].Visible = false;
                SetBase(P_PROC, 6, 52, 340, 298);
                SetBase(P_DISP, 352, 52, 760, 298);
                SetBase(P_METER, 1118, 52, 120, 298);
                SetBase(P_MON, 1244, 52, 150, 298);
                SetBase(P_IN1, 6, 356, 470, 568);
                SetBase(P_IN2, 482, 356, 470, 568);
                SetBase(P_BUS, 958, 356, 152, 568);
                SetBase(P_OUT, 1116, 356, 278, 568);
                hoverPanel = P_OUT;
            }

            // Pengaturan strip contoh agar panel-panel unjuk gigi saat demo
            var s = eng.Ins[2].Dsp;
            s.HpfOn = true; s.HpfHz = 90;
            s.EqDb[0] = 3f; s.EqHz[1] = 320; s.EqDb[1] = -4f; s.EqQ[1] = 1.4f;
            s.EqHz[2] = 3200; s.EqDb[2] = 5f; s.EqDb[3] = 2.5f;
            // Touch is called after the DSP fields are changed.
            s.CompOn = true; s.GateOn = true; s.Touch();
            // The gain-reduction value is written directly so the compressor display shows
            // activity without audio.
            eng.Ins[2].Proc.GrComp = 4.2f;
            eng.Ins[1].Dsp.Route[0] = false;
            eng.Ins[0].Dsp.Invert = true;

            var xo0 = eng.Outs[0].Dsp;
            xo0.XoMode = 1; xo0.XoHpHz = 100; xo0.Touch();
            var xo1 = eng.Outs[1].Dsp;
            xo1.XoMode = 2; xo1.XoLpHz = 100f; xo1.DelayMs = 185f; xo1.Touch();
            lvPre[2] = 0.28f; holdPre[2] = 0.35f;

            sel = 2;
            // Page 8 is a demo preset: it builds fake device lists, makes output 2 an exclusive
            // virtual output, selects channel 9 and then shows page 0.
            if (demoPage == 8)
            {
                renDevs = new List<DevInfo>();
                capDevs = new List<DevInfo>();
                string[] rn = { "Headphones (Realtek(R) Audio)", "Speakers (Realtek(R) Audio)",
                                "CABLE Input (VB-Audio Virtual Cable)" };
                foreach (string dev in rn)
                    renDevs.Add(new DevInfo { Id = dev, Name = dev, Virtual = VirtualMic.IsVirtual(dev),
                                              IsDefault = dev.StartsWith("Head") });
                string[] cn = { "Microphone (fifine Ampli1)", "CABLE Output (VB-Audio Virtual Cable)" };
                foreach (string dev in cn)
                    capDevs.Add(new DevInfo { Id = dev, Name = dev, Virtual = VirtualMic.IsVirtual(dev) });
                eng.Outs[1].DeviceId = "CABLE Input (VB-Audio Virtual Cable)";
                eng.Outs[1].DeviceName = "CABLE Input (VB-Audio Virtual Cable)";
                eng.Outs[1].Exclusive = true;
                eng.Outs[1].ExclusiveActive = true;
                leakDevice = "CABLE Input (VB-Audio Virtual Cable)";
                sel = 9;
                demoPage = 0;
            }
            else if (demoPage == 9) { sel = 9; demoPage = 0; }
            // The list is built after sel is set, because the item builders compare against the
            // selected channel.
            BuildList();
            SetPage(demoPage);
            dirty = true;
        }

        void RefreshSources()
        {
            // Each enumeration has its own try, so a failure keeps that list's previous contents
            // without blocking the other two.
            try { capDevs = CA.ListDevices(EDataFlow.Capture); } catch { }
            try { renDevs = CA.ListDevices(EDataFlow.Render); } catch { }
            try { apps = AppScan.ListApps(); } catch { }
        }

        // ------------------------------------------------------- build list UI

        ListItem Hdr(string t)
        {
            var it = new ListItem();
            it.Header = true;
            it.Text = t;
            items.Add(it);
            return it;
        }

        ListItem InItem(SourceSpec s, string text, string sub, Color subColor)
        {
            var it = new ListItem();
            it.Spec = s;
            it.Text = text;
            it.Sub = sub ?? "";
            it.SubColor = subColor;
            // Reads eng.Ins[sel], so it is only used while an input channel (sel below 8) is
            // selected.
            it.Current = s.Same(eng.Ins[sel].Src);
            items.Add(it);
            return it;
        }

        ListItem OutItem(string id, string name, string text, string sub)
        {
            var it = new ListItem();
            it.IsOut = true;
            it.OutId = id;
            it.OutName = name;
            it.Text = text;
            it.Sub = sub ?? "";
            it.SubColor = cTeal;
            // Reads eng.Outs[sel - 8], so it is only valid while an output channel is selected; a
            // null id is marked current when the output is unassigned.
            it.Current = eng.Outs[sel - 8].DeviceId == id;
            items.Add(it);
            return it;
        }

        void BuildList()
        {
            items.Clear();
            if (sel < 8)
            {
                // The empty-source entry comes first, above every header.
                InItem(new SourceSpec(), "— Kosong (tanpa sumber) —", "", cDim);
                Hdr("MIKROFON / INPUT");
                InItem(new SourceSpec(SrcType.Mic, "", "Mic Default Windows"), "Mic Default Windows",
                    "AUTO", cTeal);
                foreach (var c in capDevs)
                    InItem(new SourceSpec(SrcType.Mic, c.Id, c.Name), c.Name,
                        c.Virtual ? "VIRTUAL" : (c.IsDefault ? "DEFAULT" : ""),
                        c.Virtual ? cAmber : cTeal);
                Hdr("SUARA PERANGKAT (LOOPBACK)");
                InItem(new SourceSpec(SrcType.SystemAll, "", "Semua Suara Sistem"),
                    "Semua Suara Sistem", "ANTI-ECHO", cTeal);
                InItem(new SourceSpec(SrcType.Loopback, "", "Speaker Default Windows"),
                    "Speaker Default Windows", "AUTO", cTeal);
                foreach (var r in renDevs)
                    InItem(new SourceSpec(SrcType.Loopback, r.Id, r.Name), r.Name,
                        r.IsDefault ? "DEFAULT" : "", cTeal);
                Hdr("APLIKASI");
                // When no application is found, a second header line shows that message instead of
                // an empty section.
                if (apps.Count == 0) Hdr("(tidak ada aplikasi terdeteksi)");
                foreach (var a in apps)
                    InItem(new SourceSpec(SrcType.App, a.Proc, a.Title), a.Title,
                        a.Active ? "AKTIF" : "", cGreen);
                {
                    SourceSpec cur = eng.Ins[sel].Src;
                    // An App source whose process is no longer listed would otherwise have no
                    // highlighted row, so it is appended with the closed tag and can still be
                    // seen.
                    if (cur.Type == SrcType.App)
                    {
                        bool found = false;
                        foreach (var it in items) if (it.Current) found = true;
                        if (!found) InItem(cur, cur.Name, "TERTUTUP", cAmber);
                    }
                }
            }
            else
            {
                // A null id is the off entry; choosing it clears the output.
                OutItem(null, "", "— Tidak ada (mati) —", "");
                Hdr("VIRTUAL MIC  →  DISCORD / ZOOM / OBS / GAME");
                bool anyVirt = false;
                foreach (var r in renDevs)
                    if (r.Virtual)
                    {
                        anyVirt = true;
                        OutItem(r.Id, r.Name, r.Name, "VIRTUAL MIC").SubColor = cGreen;
                    }
                // With no virtual render device present, an action row is added instead;
                // ChooseItem runs its Act and does not select it.
                if (!anyVirt)
                {
                    var inst = new ListItem();
                    inst.Text = "+ Pasang Virtual Mic gratis (VB-CABLE)";
                    inst.Sub = "KLIK";
                    inst.SubColor = cAmber;
                    inst.Act = OpenInstallPage;
                    items.Add(inst);
                }
                Hdr("SPEAKER / HEADPHONE");
                // The empty id stands for the Windows default output, matching what LoadState sets
                // on first run.
                OutItem("", "Output Default Windows", "Output Default Windows", "AUTO");
                foreach (var r in renDevs)
                    if (!r.Virtual) OutItem(r.Id, r.Name, r.Name, r.IsDefault ? "DEFAULT" : "");
            }
            listTotal = 0;
            // Headers take 18 units and other rows 20, so 3 headers and 10 rows give 254.
            foreach (ListItem it in items) listTotal += it.Header ? 18 : 20;
            ClampScroll();
        }

        void ClampScroll()
        {
            // The scroll limit leaves a 6-unit bottom margin; 254 units of items in a 200-unit
            // list allow 254 + 6 - 200 = 60 of scroll, and a list shorter than the view allows
            // none.
            float max = Math.Max(0, listTotal + 6 - listRect.Height);
            if (listScroll > max) listScroll = max;
            if (listScroll < 0) listScroll = 0;
        }

        void SelectChannel(int ch)
        {
            // Scroll position is kept when the same channel is re-selected and reset when
            // switching.
            if (sel != ch) listScroll = 0;
            sel = ch;
            Cursor = Cursors.WaitCursor;
            // Devices and applications are enumerated on each selection, so the list reflects
            // hardware changes; the wait cursor covers that call.
            RefreshSources();          // cursor sibuk selama enumerasi perangkat
            Cursor = Cursors.Default;
            // sel is assigned before BuildList because every item builder reads it.
            BuildList();
            dirty = true;
            Invalidate();
        }

        void ChooseItem(ListItem it)
        {
            // Action rows only run their action; they never change the channel's device.
            if (it.Act != null) { it.Act(); return; }
            if (it.IsOut)
            {
                int ch = sel - 8;
                // Re-choosing the current device is ignored unless it is in error, so clicking it
                // again retries a failed output; the null off entry always goes through.
                if (eng.Outs[ch].DeviceId == it.OutId && it.OutId != null
                    && eng.OutStatus(ch) != "ERROR") return;
                bool virt = false;
                foreach (var r in renDevs)
                    if (r.Id == it.OutId && r.Virtual) virt = true;
                // Exclusive is set before SetOutput, to true only when the chosen id is a virtual
                // render device.
                eng.Outs[ch].Exclusive = virt;
                eng.SetOutput(ch, it.OutId, it.OutName);
                foreach (var r in renDevs)
                    if (r.Id == it.OutId && r.Virtual)
                        Toast("OUT " + (ch + 1) + " sekarang jadi VIRTUAL MIC.  Di Discord / Zoom / OBS pilih Input Device:  \""
                            + VirtualMic.MicFor(r.Id, renDevs, capDevs)
                            + "\".  Atur suara apa saja yang dikirim di tab ROUTING.",
                            12);
            }
            else
            {
                // Same rule for inputs: an identical source is skipped unless in error, and the
                // empty source is always applied.
                if (it.Spec.Same(eng.Ins[sel].Src) && eng.InStatus(sel) != "ERROR"
                    && it.Spec.Type != SrcType.None) return;
                eng.SetSource(sel, it.Spec);
            }
            // The list is rebuilt so the Current marks move to the new choice, and a save is
            // scheduled.
            BuildList();
            MarkSave();
            dirty = true;
            Invalidate();
        }

        // ----------------------------------------------- hit-test tumpukan panel

        int PanelAt(PointF p)
        {
            // Walks from the end of zOrder, the top-most panel, so overlapping panels resolve to
            // the one on top; the 1-unit inflation lets the border itself be hit. Returns -1 when
            // no visible panel contains the point.
            for (int i = zOrder.Count - 1; i >= 0; i--)
            {
                Panel pn = panels[zOrder[i]];
                if (!pn.Visible) continue;
                if (RectangleF.Inflate(pn.Rect, 1, 1).Contains(p)) return pn.Id;
            }
            return -1;
        }

        // apakah area lokal panel ditutupi panel lain yang tampil di atasnya
        bool Covered(int pid, RectangleF local)
        {
            // Only panels after pid in zOrder, those above it, are tested, and hidden panels never
            // count as covering.
            RectangleF r = panels[pid].ToCanvas(local);
            int idx = zOrder.IndexOf(pid);
            for (int i = idx + 1; i < zOrder.Count; i++)
            {
                Panel q = panels[zOrder[i]];
                if (q.Visible && q.Rect.IntersectsWith(r)) return true;
            }
            return false;
        }

        // posisi kursor → bit sisi/sudut yang di-grip (0 = di dalam, pindahkan)
        int Edges(Panel p, PointF pt)
        {
            RectangleF r = p.Rect;
            // The grip band is at least 3 units wide.
            float e = Math.Max(3f, 5f / sc);
            if (!RectangleF.Inflate(r, 1, 1).Contains(pt)) return 0;
            int m = 0;
            // Left is tested before right and bottom before top, so in a panel narrower than two
            // bands the left and bottom edges win; the top band is a fixed 3 units.
            if (pt.X <= r.X + e) m |= EL;           // W
            else if (pt.X >= r.Right - e) m |= ER;  // E
            if (pt.Y >= r.Bottom - e) m |= EB;      // S
            else if (pt.Y <= r.Y + 3) m |= ET;      // N (3px)
            return m;
        }

        static Cursor EdgeCursor(int e)
        {
            bool horiz = (e & (EL | ER)) != 0, vert = (e & (ET | EB)) != 0;
            if (horiz && vert)
                return ((e & EL) != 0) != ((e & ET) != 0) ? Cursors.SizeNESW : Cursors.SizeNWSE;
            if (!horiz) return Cursors.SizeNS;
            return Cursors.SizeWE;
        }
    }
}
