/*
 * Draws the mixer's processing page, handles the scroll wheel over it and wires the page's knobs
 * and LEDs to channel settings. DrawPage paints the page background, then a graph chosen by page
 * (EQ curve, crossover curves or gain scale), then every DParam in dps on top. The graphs come
 * from Curve, which sums biquad magnitudes along a log frequency axis. The knob and LED lambdas
 * set by BindTop and BindPeq call Dsp(sel) each time they run, so one set of controls follows
 * whichever channel sel points to. Every setter calls Touch on the settings after changing them,
 * and PageWheel ends with MarkSave, dirty and Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelviRia
{
    internal partial class MixerForm : Form
    {
        // ---------------- scroll-wheel pada kurva ----------------

        /// <summary>Kursor di kurva EQ → Q band di kursor (atau band terakhir) dikali 1,15 per langkah wheel; di atas slider → nilainya digeser.</summary>
        private void PageWheel(PointF lp, int steps)
        {
            // Only the EQ page with the cursor inside the EQ graph changes Q; anywhere else the
            // wheel goes to whatever slider is under the cursor.
            if (page == PG_EQ && eqGraph.Contains(lp))
            {
                // EqHandleAt gives a negative index when no handle is under the cursor, so the
                // last selected band (eqBand) takes the wheel instead.
                var d = Dsp(sel); int h = EqHandleAt(lp); int b = h >= 0 ? h : eqBand;      // tak ada titik di kursor → target wheel = band terakhir
                // The band that was changed becomes the selected band, so the graph highlights the
                // handle being edited.
                eqBand = b;
                // Q is multiplied by 1.15 per notch and clamped to 0.3..8. For example, Q 1.0 with
                // steps 2 becomes 1.3225, and with steps -3 it becomes about 0.658.
                d.EqQ[b] = (float)Math.Max(0.3, Math.Min(8.0, d.EqQ[b] * Math.Pow(1.15, steps)));
                d.Touch();
            }
            else
            {
                // cursor di atas slider = nilainya digeser 1 step per langkah
                // scroll — skala log untuk parameter log, linear untuk yang lain, dibulatkan lewat SnapVal
                DParam p = HitParam(lp);
                // Anything that is not a slider returns here, before MarkSave, so no save or
                // redraw happens.
                if (p == null || p.Type != DParam.SLIDER) return;
                float v = p.Get();
                // Log sliders scale by 1.06 per notch (1000 Hz plus one notch is 1060 Hz). Others
                // add WheelStep, else Step, else a hundredth of the range; with neither set and a
                // range of -24..24, one notch adds 0.48.
                if (p.Log) v *= (float)Math.Pow(1.06, steps);
                else v += steps * (p.WheelStep > 0 ? p.WheelStep : (p.Step > 0 ? p.Step : (p.Max - p.Min) / 100f));
                // SnapVal rounds the raw wheel result before it is stored.
                p.Set(SnapVal(p, v));
            }
            // Reached by both branches, so a Q change and a slider change are both saved and
            // redrawn.
            MarkSave(); dirty = true; Invalidate();
        }

        // ---------------- gambar ----------------

        private void DrawPage(Graphics g)
        {
            // The background is filled first so the graph and the params are painted over it.
            RectangleF r = pageRect;
            FillRR(g, B(Hex(0x0A1119)), r, 3);
            StrokeRR(g, Hex(0x1C2A3A), 1f, r, 3);
            if (page == PG_EQ) DrawEqGraph(g);
            else if (page == PG_XO) DrawXoGraph(g);
            else if (page == PG_GAIN) DrawGainScale(g);
            // Params are drawn last, so they sit above any graph on the same page.
            foreach (DParam d in dps) DrawParam(g, d);
        }

        private void DrawParam(Graphics g, DParam d)
        {
            RectangleF r = d.R;
            // Dim and Disabled look the same here: both gray out the text, fill and thumb.
            bool off = d.Dim || d.Disabled;
            switch (d.Type)
            {
                case DParam.LABEL:
                    // Color.Empty means no colour was given, so the default text colour is used.
                    Color cc = d.Color == Color.Empty ? cText : d.Color;
                    StringFormat caF = d.Center ? sfC : sfL;
                    if (d.Sub != null)              // teks dengan keterangan 1 baris di bawahnya
                    {
                        // The label takes the top half of the rectangle and Sub takes the bottom
                        // half.
                        Txt(g, d.Label, fSmall, cc, new RectangleF(r.X, r.Y, r.Width, r.Height / 2), caF);
                        Txt(g, d.Sub, fTiny, cDim, new RectangleF(r.X, r.Y + r.Height / 2, r.Width, r.Height / 2), caF);
                    }
                    else if (d.Wrap) g.DrawString(d.Label, fTiny, B(cc), r, sfWrap);
                    else Txt(g, d.Label, fTiny, cc, r, caF);
                    break;

                case DParam.SLIDER:
                    Color tc = off ? Hex(0x4F5965) : cText;
                    if (d.LabelW > 0) Txt(g, d.Label, fTiny, tc, new RectangleF(r.X, r.Y, d.LabelW - 4, r.Height), sfL);
                    RectangleF tr = Track(d);
                    FillRR(g, B(Hex(0x1A2633)), tr, 3);                       // track penuh
                    float val = d.Get();
                    // The thumb sits at the value's normalised position, clamped so it never
                    // leaves the track.
                    float x = tr.X + tr.Width * Clamp01(NormVal(d, val));     // thumb — di posisi NILAI
                    // Gain/Trim (bipolar, ada 0 di posisi natural): dari 0 dB ke nilainya, bukan dari ujung kiri (mixer: fader yang sebenarnya)
                    float zn = (!d.Log && d.Min < 0 && d.Max > 0) ? Clamp01(NormVal(d, 0f)) : 0f;
                    // The fill runs between the zero point and the value, whichever is lower. With
                    // zn at 0.5 and the value at 0.375, it covers 0.375..0.5 of the track.
                    // Non-bipolar or log sliders use zn = 0, so their fill starts at the left.
                    float zx = tr.X + tr.Width * Math.Min(Clamp01(NormVal(d, val)), zn), zx2 = tr.X + tr.Width * Math.Max(Clamp01(NormVal(d, val)), zn);
                    // A fill narrower than half a pixel is skipped, for example when the value
                    // sits on zero.
                    if (zx2 - zx > 0.5f) FillRR(g, B(off ? Hex(0x2A3A44) : A(cTeal, 210)), new RectangleF(zx, tr.Y, zx2 - zx, tr.Height), 3);
                    // The thumb is 6 by 14 px, centred on x and on the row's vertical middle.
                    FillRR(g, B(off ? Hex(0x59636E) : Color.White), new RectangleF(x - 3, r.Y + r.Height / 2 - 7, 6, 14), 2);
                    // A custom Fmt takes priority; otherwise the value shows with one decimal in
                    // invariant culture, so the decimal point does not depend on the system
                    // locale.
                    Txt(g, d.Fmt != null ? d.Fmt(val) : val.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                        fSmall, off ? Hex(0x59636E) : Color.White, new RectangleF(r.Right - d.ValueW, r.Y, d.ValueW, r.Height), sfR);
                    break;

                case DParam.TOGGLE:
                    bool on = d.GetB();
                    // When OnText is set, the button shows OnText or OffText depending on state;
                    // otherwise it shows the fixed label.
                    string cap = d.OnText != null ? (on ? d.OnText : d.OffText) : d.Label;
                    // The button height is capped at 24 px and centred vertically in the row.
                    float bh = Math.Min(r.Height, 24f);
                    RectangleF br = new RectangleF(r.X, r.Y + (r.Height - bh) / 2, r.Width, bh);
                    // A routing toggle that is on, where the engine reports the input and output
                    // pair as blocked, shows ANTI-ECHO with an amber outline instead of its
                    // caption.
                    if (d.RouteIn >= 0 && on && eng.Blocked(eng.Ins[d.RouteIn], eng.Outs[d.RouteOut]))
                    { DrawButton(g, br, "ANTI-ECHO", false, cGreen, Color.Empty, 4f); StrokeRR(g, cAmber, 1.4f, br, 4f); }
                    else DrawButton(g, br, cap, on, cGreen, Color.Empty, 4f);
                    break;

                case DParam.CHOICE:
                    float ox = r.X;
                    if (!string.IsNullOrEmpty(d.Label))
                    { Txt(g, d.Label, fTiny, cText, new RectangleF(r.X, r.Y, d.LabelW - 4, r.Height), sfL); ox += d.LabelW; }
                    // The options share the remaining width equally. With r from X 0 to 300,
                    // LabelW 60 and three options, each button is 80 px wide (inset by 1 px on
                    // each side).
                    int kn = d.Options.Length; int chosen = d.GetI();
                    float cw = (r.Right - ox) / kn;
                    float obh = Math.Min(r.Height - 4, 20f);
                    for (int i = 0; i < kn; i++)
                        DrawButton(g, new RectangleF(ox + i * cw + 1, r.Y + (r.Height - obh) / 2, cw - 2, obh), d.Options[i], i == chosen, cGreen, Color.Empty, 3f);
                    break;

                case DParam.BUTTON:                 // tombol penuh lebar
                    // The button height is capped at 22 px and centred, like the toggle button.
                    float eh = Math.Min(r.Height, 22f);
                    DrawButton(g, new RectangleF(r.X, r.Y + (r.Height - eh) / 2, r.Width, eh), d.Label, false, cGreen, cTeal, 4f);
                    break;
            }
        }

        // ---------------- grafik ----------------

        /// <summary>Kisi log freq × dB bersama (panel EQ dan X-OVER).</summary>
        private void GraphGrid(Graphics g, RectangleF r, double hi, double lo, double[] dbs)
        {
            FillRR(g, B(Hex(0x060B11)), r, 3);
            StrokeRR(g, Hex(0x1C2A3A), 1f, r, 3);
            Color gl = A(Color.White, 16), gz = A(Color.White, 40), gt = Hex(0x5D6773);
            using (Pen pg = new Pen(gl, 1f))
            {
                // Vertical grid lines are placed at fixed frequencies through GX, so they line up
                // with the curves drawn by Curve.
                foreach (double f in new double[] { 50, 100, 200, 500, 1000, 2000, 5000, 10000 })
                {
                    float x = GX(r, f);
                    g.DrawLine(pg, x, r.Y + 2, x, r.Bottom - 2);
                    // Only decade lines get a label, written as 100, 1k and 10k.
                    if (f == 100 || f == 1000 || f == 10000)
                        Txt(g, f >= 1000 ? (f / 1000) + "k" : f.ToString(System.Globalization.CultureInfo.InvariantCulture), fTiny, gt,
                            new RectangleF(x + 2, r.Bottom - 14, 30, 12), sfL);
                }
                foreach (double db in dbs)
                {
                    float y = GY(r, db, hi, lo);
                    // The 0 dB line uses a brighter alpha (40 against 16) so the unity level
                    // stands out.
                    using (Pen pz = new Pen(db == 0 ? gz : gl, 1f)) g.DrawLine(pz, r.X + 2, y, r.Right - 2, y);
                    // Positive levels get an explicit plus sign, for example +12.
                    Txt(g, (db > 0 ? "+" : "") + db.ToString(System.Globalization.CultureInfo.InvariantCulture), fTiny, gt,
                        new RectangleF(r.X + 3, y - 12, 30, 11), sfL);
                }
            }
        }

        private PointF[] Curve(RectangleF r, List<BqCoef> chain, double hi, double lo)
        {
            // The curve has 140 sample points, log-spaced across the audio band.
            const int N = 140;
            PointF[] pts = new PointF[N];
            for (int i = 0; i < N; i++)
            {
                // The frequency runs from 20 Hz at i = 0 to 20 × 1000 = 20000 Hz at i = 139.
                double f = 20 * Math.Pow(1000.0, i / (double)(N - 1));
                double db = 0;
                // The dB magnitudes of the biquads in the chain are added, giving the response of
                // the whole cascade, evaluated at a 48000 Hz sample rate.
                foreach (BqCoef b in chain) db += b.MagDb(f, 48000);
                db = Math.Max(lo, Math.Min(hi, db));             // klip ke batas grafik
                pts[i] = new PointF(GX(r, f), GY(r, db, hi, lo));
            }
            return pts;
        }

        private void DrawEqGraph(Graphics g)
        {
            RectangleF r = eqGraph;
            var d = Dsp(sel);
            // The EQ graph spans +18 to -18 dB, with grid lines every 6 dB.
            GraphGrid(g, r, 18, -18, new double[] { 12, 6, 0, -6, -12 });
            PointF[] pts = Curve(r, d.EqChain(sel >= 8, true), 18, -18);
            // y0 is the 0 dB line; the filled area lies between it and the curve.
            float y0 = GY(r, 0, 18, -18);
            using (GraphicsPath fill = new GraphicsPath())
            {
                // The path drops from the 0 dB line to the first point, follows the curve, then
                // climbs back to 0 dB at the last point, so the fill covers both boosts and cuts.
                fill.AddLine(pts[0].X, y0, pts[0].X, pts[0].Y);
                fill.AddLines(pts);
                fill.AddLine(pts[pts.Length - 1].X, pts[pts.Length - 1].Y, pts[pts.Length - 1].X, y0);
                fill.CloseFigure();
                // The fill is fainter (alpha 15 instead of 45) while the EQ is switched off.
                g.FillPath(B(A(cTeal, d.EqOn ? 45 : 15)), fill);
            }
            using (Pen pc = new Pen(d.EqOn ? cTeal : Hex(0x3A5560), 2f)) g.DrawLines(pc, pts);
            for (int i = 0; i < 4; i++)
            {
                // A handle is drawn in its band colour only when the EQ and that band are both on;
                // otherwise it is gray.
                PointF h = EqHandle(i); bool isSelected = i == eqBand; bool live = d.EqOn && d.BandOn[i];
                Color bc = live ? BandColors[i] : Hex(0x4A515C);
                float hr = isSelected ? 7f : 5f;
                // The selected band gets a larger dot and a translucent halo 5 px wider all round.
                if (isSelected) g.FillEllipse(B(A(bc, 70)), h.X - hr - 5, h.Y - hr - 5, (hr + 5) * 2, (hr + 5) * 2);
                g.FillEllipse(B(bc), h.X - hr, h.Y - hr, hr * 2, hr * 2);
                using (Pen po = new Pen(Color.Black, 1f)) g.DrawEllipse(po, h.X - hr, h.Y - hr, hr * 2, hr * 2);
                TxtC(g, BandNames[i], fTiny, bc, h.X, h.Y - 24, 30);
            }
            Txt(g, "seret titik = FREQ & GAIN · scroll = WIDTH · klik 2x = 0 dB",
                fTiny, Hex(0x5D6773), new RectangleF(r.X + 36, r.Y + 3, r.Width - 40, 12), sfL);
        }

        private void DrawXoGraph(Graphics g)
        {
            RectangleF r = xoGraph;
            // The crossover graph spans +6 to -36 dB, to leave room for the deep roll-off of the
            // filters.
            GraphGrid(g, r, 6, -36, new double[] { 0, -12, -24 });
            string[] an = { "FULL", "TOP", "SUB", "BAND" };
            // Only the first two outputs are drawn: OUT 1 in teal and OUT 2 in amber.
            for (int i = 0; i < 2; i++)                                    // OUT 1 teal · OUT 2 kuning
            {
                var ch = eng.Outs[i].Dsp;
                PointF[] pts = Curve(r, ch.XoChain(), 6, -36);
                using (Pen pc = new Pen(i == 0 ? cTeal : cAmber, 2f)) g.DrawLines(pc, pts);
                // XoMode indexes the name table directly, so it selects one of the four names.
                Txt(g, "OUT " + (i + 1) + ": " + an[ch.XoMode], fTiny, i == 0 ? cTeal : cAmber,
                    new RectangleF(r.Right - 82, r.Y + 4 + i * 13, 78, 12), sfR);
            }
        }

        /// <summary>Sumbu dB di bawah meter gain.</summary>
        private void DrawGainScale(Graphics g)
        {
            RectangleF m = gainMeter;
            StrokeRR(g, Hex(0x1C2A3A), 1f, RectangleF.Inflate(m, 1, 1), 2);
            // Each tick uses GainX, the same mapping as the meter zones, so the labels line up
            // with them.
            foreach (int db in new[] { -60, -48, -36, -24, -18, -12, -6, 0 })
            {
                float x = GainX(db);
                Line(g, Hex(0x3A4552), 1f, x, m.Bottom + 1, x, m.Bottom + 5);
                // The -18 and -6 labels are yellow because those are the meter's zone boundaries.
                TxtC(g, db.ToString(System.Globalization.CultureInfo.InvariantCulture), fTiny,
                    db == -18 || db == -6 ? Hex(0xFFD23F) : Hex(0x6A7480), x, m.Bottom + 5, 30);
            }
        }

        /// <summary>Meter level pra-fader + puncak/clip.</summary>
        private void DrawGainMeter(Graphics g)
        {
            RectangleF m = gainMeter;
            // The meter is skipped when narrower than 10 px.
            if (m.Width < 10) return;
            float lv = lvPre[sel], hold = holdPre[sel];                    // pra-fader
            // Three background zones run left to right: green below -18 dB, yellow from -18 to -6,
            // and red above -6.
            g.FillRectangle(B(Hex(0x0E2416)), m.X, m.Y, GainX(-18) - m.X, m.Height);          // zona tenang
            g.FillRectangle(B(Hex(0x2B270D)), GainX(-18), m.Y, GainX(-6) - GainX(-18), m.Height);
            g.FillRectangle(B(Hex(0x311212)), GainX(-6), m.Y, m.Right - GainX(-6), m.Height);
            // Linear level is converted to dBFS; at 1e-6 or below it is treated as -100 to avoid
            // Log10 of zero. A level of 0.5 gives about -6.02 dBFS.
            float dbLv = lv > 1e-6f ? (float)(20 * Math.Log10(lv)) : -100;
            // Levels at or below -60 dB draw no bar.
            if (dbLv > -60)
            {
                float x1 = GainX(dbLv), tn = GainX(-18), tp = GainX(-6);
                // The bar is cut at the zone boundaries, so a level of -3 dB draws green up to
                // -18, yellow up to -6, then red up to -3.
                g.FillRectangle(B(Hex(0x3EE06B)), m.X, m.Y + 3, Math.Min(x1, tn) - m.X, m.Height - 6);
                if (x1 > tn) g.FillRectangle(B(Hex(0xFFD23F)), tn, m.Y + 3, Math.Min(x1, tp) - tn, m.Height - 6);
                if (x1 > tp) g.FillRectangle(B(cRed), tp, m.Y + 3, x1 - tp, m.Height - 6);
            }
            float dbHold = hold > 1e-6f ? (float)(20 * Math.Log10(hold)) : -100;
            // The peak hold is a 2 px white line, drawn only when it is above -60 dB.
            if (dbHold > -60) g.FillRectangle(B(Color.White), GainX(dbHold) - 1, m.Y, 2, m.Height);
            int clip = ClipCount(sel);
            string info = "PUNCAK  " + (dbHold > -60 ? dbHold.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dBFS" : "-∞")
                + "        CLIP  " + clip + "×";
            // The text turns red after any clip or a peak above -6 dB, and yellow for a peak above
            // -18 dB.
            Color ic = clip > 0 || dbHold > -6 ? Hex(0xFF7B7B) : (dbHold > -18 ? Hex(0xFFD23F) : Color.White);
            Txt(g, info, fSmall, ic, gainText, sfL);
        }

        private void DrawGrBar(Graphics g, RectangleF r, float gr, float range, string tag)
        {
            FillRR(g, B(Hex(0x101822)), r, 3);
            // The bar starts 78 px in, leaving room for the 72 px text on the left.
            float bx = r.X + 78, bw = r.Right - 6 - bx;
            if (bw > 4)
            {
                g.FillRectangle(B(Hex(0x1D2733)), bx, r.Y + 5, bw, r.Height - 10);
                // The fill is gain reduction divided by range, capped at full width. With gr 6 and
                // range 24, a quarter of the bar is filled.
                float fw = Math.Min(1f, gr / range) * bw;
                if (fw > .5f) g.FillRectangle(B(cAmber), bx, r.Y + 5, fw, r.Height - 10);
            }
            Txt(g, tag + " -" + gr.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB",
                fTiny, gr > .1f ? cAmber : cDim, new RectangleF(r.X + 6, r.Y, 72, r.Height), sfL);
        }

        private void DrawGrMeters(Graphics g)
        {
            var p = Proc(sel); var d = Dsp(sel);
            // Each meter is drawn only if it is wider than 10 px and not covered by the P_DISP
            // panel.
            if (grLeft.Width > 10 && !Covered(P_DISP, grLeft))
            {
                // Channels below 8 show gate state as text; the others show a limiter reduction
                // bar on a 12 dB range.
                if (sel < 8)
                {
                    FillRR(g, B(Hex(0x101822)), grLeft, 3);
                    bool on = d.GateOn, open = p.GateOpen;
                    Txt(g, !on ? "GATE MATI" : open ? "● TERBUKA" : "● TERTUTUP",
                        fSmall, !on ? cDim : (open ? cGreen : cAmber), grLeft, sfC);
                }
                else DrawGrBar(g, grLeft, d.LimOn ? p.GrLim : 0f, 12f, "LIMIT");
            }
            // Compressor reduction is shown on a 24 dB range and reads 0 while the compressor is
            // off.
            if (grRight.Width > 10 && !Covered(P_DISP, grRight)) DrawGrBar(g, grRight, d.CompOn ? p.GrComp : 0f, 24f, "GR");
        }

        // ---------------- pembangun widget ----------------

        private Ctl Add(int kind, float x, float y, float w, float h, string label)
        {
            // The control takes the current curP as its Pid, and a null label becomes an empty
            // string.
            Ctl c = new Ctl(); c.Kind = kind; c.Pid = curP; c.R = new RectangleF(x, y, w, h); c.Label = label ?? "";
            ctls.Add(c); return c;
        }
        private Ctl AddKnob(float cx, float cy, float r, float val, bool big)
        { Ctl c = Add(Ctl.KNOB, cx - r, cy - r, r * 2, r * 2, ""); c.Val = val; c.Big = big; return c; }

        private static float LinN(float v, float min, float max) { return Clamp01((v - min) / (max - min)); }
        /// <summary>
        /// The value is rounded to a multiple of step. With n 0.3, range -24..24 and step 0.5, -9.6
        /// becomes -9.5.
        /// </summary>
        private static float LinV(float n, float min, float max, float step) { float v = min + Clamp01(n) * (max - min); return (float)(Math.Round(v / step) * step); }
        /// <summary>
        /// Values below min are raised to min first, so the log stays defined. For 20..400 Hz, 89.4
        /// Hz maps to about 0.5.
        /// </summary>
        private static float LogN(float v, float min, float max) { return Clamp01((float)(Math.Log(Math.Max(v, min) / min) / Math.Log(max / min))); }
        private static float LogV(float n, float min, float max)
        {
            double v = min * Math.Pow(max / min, (double)Clamp01(n));
            // b is the rounding unit that keeps three significant digits. With n 0.5 over 20..400,
            // v is 89.44 and b is 0.1, so the result is 89.4.
            double b = Math.Pow(10, Math.Floor(Math.Log10(v)) - 2);
            return (float)Math.Max(min, Math.Min(max, Math.Round(v / b) * b));
        }

        /// <summary>Knob + LED baris atas: 0 = trim/Ø, 1 = HPF (voice) / x-over (output), 2 = gate (voice) / limiter (output), lainnya = kompresor.</summary>
        private void BindTop(int k, Ctl led, Ctl kn)
        {
            // Every lambda reads Dsp(sel) when it runs, so the same knob edits whichever channel
            // is selected at that moment.
            switch (k)
            {
                case 0:                                        // Ø
                    kn.GetN = () => LinN(Dsp(sel).TrimDb, -24, 24);
                    kn.SetN = n => { var d = Dsp(sel); d.TrimDb = LinV(n, -24, 24, .5f); d.Touch(); };
                    kn.Reset = () => { var d = Dsp(sel); d.TrimDb = 0; d.Touch(); };
                    kn.ValText = () => FmtDb(Dsp(sel).TrimDb);
                    kn.PageOf = () => PG_GAIN;
                    led.Label = "Ø"; led.GetOn = () => Dsp(sel).Invert;
                    led.SetOn = v => { var d = Dsp(sel); d.Invert = v; d.Touch(); };
                    led.PageOf = () => PG_PH;
                    break;
                case 1:                                        // hipass / x-over ON
                    // Channels below 8 use the high-pass filter on 20..400 Hz; the others use the
                    // crossover high-pass on 20..2000 Hz.
                    kn.GetN = () => (sel < 8) ? LogN(Dsp(sel).HpfHz, 20, 400) : LogN(Dsp(sel).XoHpHz, 20, 2000);
                    kn.SetN = n => { var d = Dsp(sel); if (sel < 8) d.HpfHz = LogV(n, 20, 400); else d.XoHpHz = LogV(n, 20, 2000); d.Touch(); };
                    kn.Reset = () => { var d = Dsp(sel); if (sel < 8) d.HpfHz = 80; else d.XoHpHz = 100; d.Touch(); };
                    kn.ValText = () => FmtHz((sel < 8) ? Dsp(sel).HpfHz : Dsp(sel).XoHpHz);
                    // On outputs, the knob counts as active for XoMode 1 and 3, the modes named
                    // TOP and BAND in the crossover graph.
                    kn.Active = () => (sel < 8) ? Dsp(sel).HpfOn : (Dsp(sel).XoMode == 1 || Dsp(sel).XoMode == 3);
                    kn.PageOf = () => (sel < 8) ? PG_EQ : PG_XO;
                    led.GetOn = kn.Active;
                    // The LED adds or removes the high-pass while keeping the low-pass part.
                    // Turning it on maps 0 to 1 and 2 to 3; turning it off maps 3 to 2 and 1 to 0.
                    led.SetOn = v => { var d = Dsp(sel); if (sel < 8) d.HpfOn = v; else d.XoMode = v ? (d.XoMode == 2 ? 3 : 1) : (d.XoMode == 3 ? 2 : 0); d.Touch(); };
                    led.PageOf = kn.PageOf;
                    break;
                case 2:                                        // gate (voice) / limiter (output)
                    kn.GetN = () => (sel < 8) ? LinN(Dsp(sel).GateThr, -80, 0) : LinN(Dsp(sel).LimCeil, -24, 0);
                    kn.SetN = n => { var d = Dsp(sel); if (sel < 8) d.GateThr = LinV(n, -80, 0, .5f); else d.LimCeil = LinV(n, -24, 0, .5f); d.Touch(); };
                    // Reset values are -50 dBFS for the gate threshold and -1 dBFS for the limiter
                    // ceiling.
                    kn.Reset = () => { var d = Dsp(sel); if (sel < 8) d.GateThr = -50; else d.LimCeil = -1; d.Touch(); };
                    kn.ValText = () => FmtDbfs((sel < 8) ? Dsp(sel).GateThr : Dsp(sel).LimCeil);
                    kn.Active = () => (sel < 8) ? Dsp(sel).GateOn : Dsp(sel).LimOn;
                    kn.PageOf = () => PG_DYN;
                    led.GetOn = kn.Active;
                    led.SetOn = v => { var d = Dsp(sel); if (sel < 8) d.GateOn = v; else d.LimOn = v; d.Touch(); };
                    led.PageOf = kn.PageOf;
                    break;
                default:                                       // kompresor
                    kn.GetN = () => LinN(Dsp(sel).CompThr, -60, 0);
                    kn.SetN = n => { var d = Dsp(sel); d.CompThr = LinV(n, -60, 0, .5f); d.Touch(); };
                    kn.Reset = () => { var d = Dsp(sel); d.CompThr = -18; d.Touch(); };
                    kn.ValText = () => FmtDbfs(Dsp(sel).CompThr);
                    kn.Active = () => Dsp(sel).CompOn;
                    kn.PageOf = () => PG_DYN;
                    led.GetOn = kn.Active;
                    led.SetOn = v => { var d = Dsp(sel); d.CompOn = v; d.Touch(); };
                    led.PageOf = kn.PageOf;
                    break;
            }
        }

        /// <summary>Mengikat LED dan knob width/freq/gain satu band EQ.</summary>
        private void BindPeq(int b, Ctl led, Ctl kw, Ctl kf, Ctl kg)
        {
            // IsActive reads EqOn and BandOn each time it is called, so the knobs follow later
            // toggles without being bound again.
            BandBinding bb = new BandBinding { Owner = this, Band = b };
            Func<bool> act = bb.IsActive;
            Func<int> pg = () => PG_EQ;
            led.GetOn = bb.GetOn;
            led.SetOn = bb.SetOn;
            // Band is stored so that TouchProcessing can select this band when the control is
            // used.
            led.PageOf = pg; led.Band = b;
            // Each knob works on 0..1: width on a log Q scale, frequency on a log Hz scale, gain
            // linear in dB.
            kw.GetN = bb.GetQN; kw.SetN = bb.SetQN; kw.Reset = bb.ResetQ; kw.ValText = bb.QText;
            kf.GetN = bb.GetHzN; kf.SetN = bb.SetHzN; kf.Reset = bb.ResetHz; kf.ValText = bb.HzText;
            kg.GetN = bb.GetDbN; kg.SetN = bb.SetDbN; kg.Reset = bb.ResetDb; kg.ValText = bb.DbText;
            // knob aktif hanya bila EQ dan band-nya menyala
            Ctl[] ws = { kw, kf, kg };
            // All three knobs share the same active test and page, so they gray out together with
            // the LED.
            foreach (Ctl w in ws) { w.Active = act; w.PageOf = pg; w.Band = b; }
        }

        /// <summary>Kontrol disentuh saat panel proses terbuka → pindah ke halaman kontrol itu.</summary>
        private void TouchProcessing(Ctl c)
        {
            if (c.Band >= 0) eqBand = c.Band;                      // band EQ
            // The page switches only while the P_DISP panel is visible, and only if the control
            // belongs to a different page.
            if (c.PageOf != null && panels[P_DISP].Visible) { int p = c.PageOf(); if (p != page) SetPage(p); }
        }
    }
}
