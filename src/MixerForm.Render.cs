/*
 * Paints the mixer window in two layers. Static chrome goes into a cached base bitmap that
 * RenderBase rebuilds only when dirty is set, while RenderOverlay draws meters, LEDs, the clock,
 * latency and DSP meters over that bitmap on every paint. Everything sits on a logical canvas
 * mapped to pixels by sc, ox and oy, and each panel adds its own offset. UpdateScale sets these
 * from the client size, and Dev and Inv turn logical rectangles back into pixels for the partial
 * repaints the tick loop asks for. Level and Segs turn raw peaks into the segment counts that both
 * drawing and change checks use.
 */
namespace TelviRia
{
    using System.Drawing;
    using System.Drawing.Text;
    using System.Windows.Forms;
    using System.Drawing.Drawing2D;
    using System;

    // MixerForm.cs — GUI jendela utama TelviRia. Partial class: file ini berisi rendering presisi-px + input, diparisikan dengan MixerForm.cs.

    internal partial class MixerForm : Form
    {
        // ============================================================
        //  BASE RENDER — semua krom statis, di canvas virtual
        // ============================================================
        void DrawKnob(Graphics g, float cx, float cy, float r, float v, bool big, bool active)
        {
            // The track arc sits outside the body, 7 px away for big knobs and 5 px for small
            // ones. Arcs start at 135° and sweep 270° clockwise in GDI+ angles (y pointing down),
            // from lower left over the top to lower right.
            float ar = r + (big ? 7f : 5f); // track-arc diluar knob
            using (Pen bg = new Pen(Hex(0x101113), big ? 3f : 2.4f)) g.DrawArc(bg, cx - ar, cy - ar, ar * 2, ar * 2, 135, 270);
            // The value arc sweeps 270·v degrees and is skipped near zero; v = 0.5 ends straight
            // up at 270°.
            if (v > 0.003f)
                using (Pen p = new Pen(active ? cTeal : Hex(0x2F5A58), big ? 3f : 2.4f)) g.DrawArc(p, cx - ar, cy - ar, ar * 2, ar * 2, 135, 270 * v);
            g.FillEllipse(B(A(Color.Black, 150)), cx - r + 1f, cy - r + 2.5f, r * 2, r * 2); // shadow
            using (var bod = new LinearGradientBrush(new RectangleF(cx - r, cy - r, r * 2, r * 2), Hex(0x4A4E55), Hex(0x0D0E10), 60)) g.FillEllipse(bod, cx - r, cy - r, r * 2, r * 2);
            using (Pen rim = new Pen(Hex(0x08090A), 1.2f)) g.DrawEllipse(rim, cx - r, cy - r, r * 2, r * 2);
            // Big knobs get 36 tick marks, one every 10° (π/18), from 86% of the radius to the
            // edge.
            if (big) using (Pen tk = new Pen(A(Color.Black, 120), 1f))
                    for (int k = 0; k < 36; k++)
                    { double a = k * Math.PI / 18.0; g.DrawLine(tk, cx + (float)Math.Cos(a) * r * .86f, cy + (float)Math.Sin(a) * r * .86f, cx + (float)Math.Cos(a) * r, cy + (float)Math.Sin(a) * r); }
            float cr = r * .74f;
            using (var cb = new LinearGradientBrush(new RectangleF(cx - cr, cy - cr, cr * 2, cr * 2), Hex(0x33363C), Hex(0x141518), 90)) g.FillEllipse(cb, cx - cr, cy - cr, cr * 2, cr * 2);
            // The pointer uses the same angle as the end of the value arc so the two line up; it
            // runs from 30% to 86% of the radius.
            double ang = (135 + 270 * v) * Math.PI / 180.0;
            using (var pin = new Pen(Hex(0xF2F4F6), big ? 3f : 2.2f)) { pin.StartCap = System.Drawing.Drawing2D.LineCap.Round; pin.EndCap = System.Drawing.Drawing2D.LineCap.Round; g.DrawLine(pin, cx + (float)Math.Cos(ang) * r * .3f, cy + (float)Math.Sin(ang) * r * .3f, cx + (float)Math.Cos(ang) * r * .86f, cy + (float)Math.Sin(ang) * r * .86f); }
        }

        /// <summary>
        /// Draws a 38×26 fader cap centred on the strip x and the y that FaderY gives for the
        /// current value, with a shadow 1 px right and 3 px down, three grip lines from each edge
        /// 2.5 px apart, and a centre line at the exact fader position; channels 8 and up get a
        /// lighter body and a teal line.
        /// </summary>
        void DrawFaderCap(Graphics g, int ch)
        {
            StripGeo sg = Geo(ch);
            float cx = sg.Sx, fader = GetFader(ch), y = FaderY(ch, fader);
            RectangleF r = new RectangleF(cx - 19, y - 13, 38, 26);
            FillRR(g, B(A(Color.Black, 150)), new RectangleF(r.X + 1, r.Y + 3, r.Width, r.Height), 3);
            FillGrad(g, r, 3, ch >= 8 ? Hex(0x5A5F67) : Hex(0x45494F), Hex(0x141518));
            StrokeRR(g, Hex(0x08090A), 1.1f, r, 3);
            for (int i = 0; i < 3; i++)
            { Line(g, A(Color.Black, 140), 1f, r.X + 4, r.Y + 3.5f + i * 2.5f, r.Right - 4, r.Y + 3.5f + i * 2.5f); Line(g, A(Color.Black, 140), 1f, r.X + 4, r.Bottom - 3.5f - i * 2.5f, r.Right - 4, r.Bottom - 3.5f - i * 2.5f); }
            Line(g, ch >= 8 ? cTeal : Hex(0xF5F6F7), 2f, r.X + 2, y, r.Right - 2, y);
        }

        /// <summary>
        /// Draws the LCD label of channel ch inside r; the selected channel gets a translucent ring
        /// 3 px outside and a thicker teal border.
        /// </summary>
        void DrawLcd(Graphics g, RectangleF r, int ch)
        {
            bool isSelected = ch == sel;
            if (isSelected) FillRR(g, B(A(cTeal, 45)), RectangleF.Inflate(r, 3, 3), 7); // selection ring
            FillGrad(g, r, 4, Hex(0x10203A), Hex(0x08101C));
            StrokeRR(g, isSelected ? cTeal : Hex(0x2A3B55), isSelected ? 1.6f : 1.1f, r, 4);
            string st = ChStatus(ch);
            Txt(g, ChTag(ch), fLcdTag, Hex(0x7FC8FF), new RectangleF(r.X + 5, r.Y + 2, 50, 14), sfL);
            // Inputs show their source type; outputs show VMIC or OUT, or nothing when no device
            // is set.
            string kind = ch < 8 ? TypeTag(eng.Ins[ch].Src.Type) : ((eng.Outs[ch - 8].DeviceId != null) ? (OutVirtual(ch - 8) ? "VMIC" : "OUT") : "");
            if (kind.Length > 0) Txt(g, kind, fTiny, Hex(0x9FB3CC), new RectangleF(r.Right - 52, r.Y + 2, 38, 14), sfR);
            g.FillEllipse(B(StatusColor(st)), r.Right - 11, r.Y + 6, 6, 6);
            Txt(g, ChName(ch), fLcdName, Color.White, new RectangleF(r.X + 4, r.Y + 15, r.Width - 8, 17), sfL);
            // MUTED and the fader text share one row, kept apart by left and right alignment.
            if (GetMute(ch)) Txt(g, "MUTED", fLcdTag, Hex(0xFF6B6B), new RectangleF(r.X + 5, r.Y + 32, r.Width - 10, 14), sfL);
            Txt(g, Engine.FaderText(GetFader(ch)), fLcdTag, Hex(0xB8C7D9), new RectangleF(r.X + 5, r.Y + 32, r.Width - 10, 14), sfR);
        }

        /// <summary>
        /// Draws the whole display panel into the base layer: bezel, clipped screen with header,
        /// then either the current page or the source list with its info pane, then toast, footer
        /// meter backgrounds with labels, and a reflection.
        /// </summary>
        void DrawDisplay(Graphics g)
        {
            // BuildPage runs first so the page contents are current before anything is drawn.
            BuildPage();
            RectangleF b = dBezel;
            FillRR(g, B(A(Color.Black, 150)), new RectangleF(b.X, b.Y + 3, b.Width, b.Height), 12f); // shadow
            FillGrad(g, b, 12f, Hex(0x16171A), Hex(0x0A0B0D));
            StrokeRR(g, Hex(0x4A4E55), 1.2f, b, 12f); // bezel
            RectangleF sc = dScreen;
            FillRR(g, B(Hex(0x060910)), sc, 5); // layar glass
            // The state saved here is restored at the end, which removes the rounded clip before
            // later drawing.
            GraphicsState gs = g.Save();
            using (GraphicsPath clip = RR(sc, 5)) g.SetClip(clip, CombineMode.Intersect);
            RectangleF hdr = new RectangleF(sc.X, sc.Y, sc.Width, 23);
            using (LinearGradientBrush hg = new LinearGradientBrush(new RectangleF(hdr.X, hdr.Y - 1, hdr.Width, hdr.Height + 2), Hex(0x1B2D44), Hex(0x0F1B2B), 90)) g.FillRectangle(hg, hdr);
            Line(g, A(cTeal, 170), 1f, sc.X, hdr.Bottom, sc.Right, hdr.Bottom);
            g.FillEllipse(B(StatusColor(ChStatus(sel))), sc.X + 7, sc.Y + 7, 8, 8);
            Txt(g, ChTag(sel) + "   ·   " + ChName(sel), fHead, Color.White, new RectangleF(sc.X + 20, sc.Y + 1, sc.Width - 200, 21), sfL);
            Txt(g, PageNames[page], fSmall, cTeal, new RectangleF(sc.Right - 172, sc.Y + 2, 110, 20), sfR); // nama halaman (kanan header)
            if (page != PG_SRC) DrawPage(g);
            else
            { // Beranda: daftar + info
                RectangleF l = listRect;
                FillRR(g, B(Hex(0x0A1119)), l, 3); // daftar layar
                StrokeRR(g, Hex(0x1C2A3A), 1f, l, 3);
                GraphicsState g2 = g.Save();
                g.SetClip(l, CombineMode.Intersect);
                // Row rectangles are rebuilt on every draw from the scroll offset: headers are 18
                // px, items 20 px, starting 3 px below the list top. Visible marks rows that
                // overlap the list, and hit-testing relies on it.
                float y = l.Y + 3 - listScroll;
                foreach (ListItem li in items)
                {
                    float rh = li.Header ? 18 : 20;
                    li.R = new RectangleF(l.X + 3, y, l.Width - 12, rh);
                    li.Visible = y + rh > l.Y && y < l.Bottom;
                    if (li.Visible)
                    {
                        if (li.Header) { Txt(g, li.Text, fTiny, cTeal, new RectangleF(li.R.X + 4, y + 3, li.R.Width - 8, 14), sfL); Line(g, Hex(0x1C2A3A), 1f, li.R.X + 4, y + rh - 1, li.R.Right - 4, y + rh - 1); }
                        else
                        {
                            // The current item gets a translucent fill and a solid 3 px teal bar
                            // at its left edge.
                            if (li.Current) { FillRR(g, B(A(cTeal, 55)), new RectangleF(li.R.X, y + 1, li.R.Width, rh - 2), 3); g.FillRectangle(B(cTeal), li.R.X, y + 2, 3, rh - 4); }
                            // A sub-label reserves 70 px at the right and narrows the main text by
                            // that much.
                            float sw = li.Sub.Length > 0 ? 70 : 0;
                            Txt(g, li.Text, fNorm, li.Current ? Color.White : Hex(0xCFD6DF), new RectangleF(li.R.X + 9, y, li.R.Width - 14 - sw, rh), sfL);
                            if (sw > 0) Txt(g, li.Sub, fTiny, li.SubColor, new RectangleF(li.R.Right - sw - 4, y, sw, rh), sfR);
                        }
                    }
                    y += rh;
                }
                g.Restore(g2);
                // The scrollbar appears only when content plus 6 px padding is taller than the
                // list. The thumb height is height²/(content+6), at least 16 px: height 200 and
                // content 394 give 100, and with a range of 200 and scroll 100 the thumb sits 50
                // px down. Math.Max keeps the divisor at least 1.
                if (listTotal + 6 > l.Height) // scrollbar
                {
                    float th = Math.Max(16, l.Height * l.Height / (listTotal + 6));
                    float ty = l.Y + (l.Height - th) * (listScroll / Math.Max(1f, listTotal + 6 - l.Height));
                    FillRR(g, B(Hex(0x16202C)), new RectangleF(l.Right - 6, l.Y + 2, 4, l.Height - 4), 2);
                    FillRR(g, B(A(cTeal, 170)), new RectangleF(l.Right - 6, ty, 4, th), 2);
                }
                RectangleF ir = infoRect;
                FillRR(g, B(Hex(0x0A1119)), ir, 3);
                StrokeRR(g, Hex(0x1C2A3A), 1f, ir, 3);
                DrawInfo(g, ir);
            }
            DrawToast(g);
            for (int i = 0; i < NCH; i++) // footer: meter + label
            {
                RectangleF m = MiniMeter(i);
                FillRR(g, B(Hex(0x101822)), m, 2); // mini-meter bar
                // Footer labels are 1 to 8 for inputs and O1, O2 for outputs (i − 7).
                TxtC(g, i < 8 ? (i + 1).ToString() : "O" + (i - 7), fTiny, i == sel ? cTeal : cDim, m.X + m.Width / 2, dFooterTop + 28, 40);
            }
            // A faint white-to-clear gradient over the top half of the screen gives the glass its
            // sheen.
            using (LinearGradientBrush refl = new LinearGradientBrush(new RectangleF(sc.X, sc.Y - 1, sc.Width, sc.Height / 2 + 2), A(Color.White, 14), A(Color.White, 0), 90f))
                g.FillRectangle(refl, sc.X, sc.Y, sc.Width, sc.Height / 2f);
            g.Restore(gs);
        }

        // teks info pane sumber/output selection + action buttons
        void DrawInfo(Graphics g, RectangleF ir)
        {
            // Content is inset 8 px on each side of the pane.
            float x = ir.X + 8, w = ir.Width - 16;
            // Engine errors are not shown in demo mode.
            string st = ChStatus(sel), err = demo ? "" : ChError(sel);
            string head; string line1, line2;
            if (sel < 8) { InChan ic = eng.Ins[sel]; head = "SUMBER  ·  " + TypeLong(ic.Src.Type).ToUpper(); line1 = ic.Src.Type == SrcType.None ? "Belum ada sumber" : ic.Src.Name; line2 = ic.Resolved; }
            else { OutChan oc = eng.Outs[sel - 8]; head = "OUTPUT  ·  PERANGKAT"; line1 = oc.DeviceId == null ? "Output mati" : oc.DeviceName; line2 = oc.Resolved; }
            Txt(g, head, fTiny, cDim, new RectangleF(x, ir.Y + 4, w, 14), sfL);
            g.DrawString(line1, fHead, B(Color.White), new RectangleF(x, ir.Y + 18, w, 32), sfWrap);
            // The resolved name is shown only when it is present and differs from line1.
            if (!string.IsNullOrEmpty(line2) && line2 != line1)
                Txt(g, "→ " + line2, fTiny, Hex(0xb7c3df), new RectangleF(x, ir.Y + 49, w, 13), sfL);
            g.FillEllipse(B(StatusColor(st)), x, ir.Y + 67, 8, 8);
            bool excl = sel >= 8 && eng.Outs[sel - 8].ExclusiveActive;
            Txt(g, StatusText(st) + (excl ? "  ·  EKSKLUSIF" : ""), fSmall, StatusColor(st), new RectangleF(x + 12, ir.Y + 63, 160, 16), sfL);
            // One message is chosen by priority: engine error, then the exclusive note for
            // outputs, then feedback and echo warnings for inputs, then the virtual mic hint; each
            // later step runs only while nothing has been chosen.
            string edit = err;
            // Red is used only for the ERROR status; other messages are amber, and the virtual mic
            // hint switches to green.
            Color editCol = st == "ERROR" ? Hex(0xFF533B) : cAmber;
            if (string.IsNullOrEmpty(edit) && sel >= 8) edit = eng.Outs[sel - 8].ExclusiveNote;
            if (string.IsNullOrEmpty(edit) && sel < 8 && !demo)
            {
                InChan ic = eng.Ins[sel];
                // The loop does not stop at a match, so when both outputs are blocked the OUT 2
                // text is kept.
                for (int o = 0; o < 2; o++)
                    if (eng.Blocked(ic, eng.Outs[o])) edit = "! Tidak dikirim ke OUT " + (o + 1) + " (mencegah feedback/echo)";
                // Echo warnings are checked only when no block message was set, and only for
                // routes to virtual outputs.
                for (int o = 0; o < 2 && string.IsNullOrEmpty(edit); o++)
                    if (ic.Dsp.Route[o] && OutVirtual(o))
                    {
                        if (ic.Src.Type == SrcType.App && VirtualMic.IsVoiceApp(ic.Src.Id))
                            edit = "! Suara " + ic.Src.Name + " ikut ke Virtual Mic → teman dengar suaranya sendiri (echo). Putus jalur ke OUT " + (o + 1) + " di ROUTING.";
                        else if (ic.Src.Type == SrcType.SystemAll || ic.Src.Type == SrcType.Loopback)
                            edit = "! Suara sistem (termasuk suara Discord) ikut ke Virtual Mic OUT " + (o + 1) + " → bisa echo. Atur di ROUTING.";
                    }
            }
            if (string.IsNullOrEmpty(edit) && sel >= 8 && OutVirtual(sel - 8))
            { edit = "VIRTUAL MIC → di Discord / Zoom / OBS pilih:  " + MicForOut(sel - 8); editCol = cGreen; }
            if (!string.IsNullOrEmpty(edit)) g.DrawString(edit, fTiny, B(editCol), new RectangleF(x, ir.Y + 80, w, 24), sfWrap);
            // Both rectangles are cleared on every draw, so they can be hit only while drawn for a
            // virtual output.
            btnExcl = RectangleF.Empty; btnWinName = RectangleF.Empty;
            if (sel >= 8 && OutVirtual(sel - 8))
            {
                // The two buttons split the width with a 6 px gap: a width of 200 gives two 97 px
                // buttons.
                float hw = (w - 6) / 2f, by = ir.Y + 106;
                btnExcl = new RectangleF(x, by, hw, 20);
                btnWinName = new RectangleF(x + hw + 6, by, hw, 20);
                DrawButton(g, btnExcl, eng.Outs[sel - 8].Exclusive ? "HANYA TELVIRIA: ON" : "HANYA TELVIRIA: OFF", eng.Outs[sel - 8].Exclusive, cGreen, Color.Empty, 3f);
                DrawButton(g, btnWinName, "NAMA DI DISCORD", false, cGreen, cTeal, 3f);
            }
            Txt(g, Engine.FaderText(GetFader(sel)), fBig, GetMute(sel) ? Hex(0xFF533B) : Color.White, new RectangleF(x, ir.Bottom - 32, 120, 28), sfL);
            DrawButton(g, btnRefresh, "↻ REFRESH", false, cGreen, Color.Empty, 3f);
            DrawButton(g, btnRename, "✎ GANTI NAMA", false, cGreen, Color.Empty, 3f);
        }

        // ============================================================
        //  OVERLAY — digambar di atas bitmap base tiap paint
        // ============================================================
        void RenderOverlay(Graphics g)
        {
            // The overlay applies the canvas offset and scale itself. r0 is the canvas-level state
            // that every panel section returns to before the next one starts.
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.TranslateTransform(ox, oy);
            g.ScaleTransform(sc, sc);
            GraphicsState r0 = g.Save();
            Panel mp = panels[P_METER];
            if (mp.Visible)
            {
                g.SmoothingMode = SmoothingMode.None;
                // The meter panel is translated and scaled by its own factor; the strip and
                // display panels below are only translated.
                g.TranslateTransform(mp.Tx, mp.Ty); g.ScaleTransform(mp.S, mp.S);
                for (int i = 0; i < 4; i++)
                    if (!Covered(P_METER, MeterCol(i)))
                        DrawSegs(g, MeterCol(i), 32, Level(i % 2 == 0 ? lvL[i / 2] : lvR[i / 2]), true);
                g.Restore(r0); r0 = g.Save();
            }
            for (int ch = 0; ch < NCH; ch++)
            {
                Panel p = panels[StripPanel(ch)];
                if (!p.Visible) continue;
                int segN = StripSegN(ch);
                // Levels are quantized to whole segments first, so the bars, LEDs and the tick
                // loop's segment comparison agree.
                float frac = (float)Segs(Level(lv[ch]), segN) / segN;
                g.TranslateTransform(p.Tx, p.Ty);
                if (frac > 0 && !Covered(p.Id, StripMeter(ch))) { g.SmoothingMode = SmoothingMode.None; DrawSegs(g, StripMeter(ch), segN, frac, true); }
                if (!Covered(p.Id, StripLeds(ch)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    StripGeo sg = Geo(ch); float cx = sg.Cx;
                    // The green LED lights above 17% of segments and the red one above 98.5%, so
                    // red needs nearly every segment lit.
                    if (frac > .17f)
                    {
                        g.FillEllipse(B(A(cGreen, 70)), cx - 20.5f, 160.5f, 14, 14);
                        g.FillEllipse(B(Hex(0x5CFF8A)), cx - 18f, 163f, 9, 9);
                    }
                    if (frac > .985f)
                    {
                        g.FillEllipse(B(A(cRed, 80)), cx + 6.5f, 160.5f, 14, 14);
                        g.FillEllipse(B(Hex(0xFF5050)), cx + 9f, 163f, 9, 9);
                    }
                }
                g.Restore(r0); r0 = g.Save();
            }
            Panel dp = panels[P_DISP];
            if (dp.Visible)
            {
                g.SmoothingMode = SmoothingMode.None;
                g.TranslateTransform(dp.Tx, dp.Ty);
                for (int ch = 0; ch < NCH; ch++)
                {
                    RectangleF m = MiniMeter(ch);
                    int segN = StripSegN(ch); float frac = (float)Segs(Level(lv[ch]), segN) / segN;
                    if (frac <= 0 || Covered(P_DISP, m)) continue;
                    float f = m.Height * frac;
                    // Mini meter colours: above 95% red, above 80% yellow, otherwise teal for the
                    // selected channel and green for the rest.
                    Color c = frac > .95f ? cRed : frac > .8f ? Hex(0xFFD23F) : (ch == sel ? cTeal : Hex(0x3EE06B));
                    g.FillRectangle(B(c), m.X, m.Bottom - f, m.Width, f);
                }
                if (!Covered(P_DISP, clockRect)) Txt(g, DateTime.Now.ToString("HH:mm"), fSmall, Hex(0xDFE6EE), clockRect, sfR);
                if (page == PG_SRC && !Covered(P_DISP, latRect))
                {
                    string lt = LatencyText();
                    // The millisecond value is parsed back out of the latency text: DELAY 12 ms
                    // becomes 12 and is drawn green, under 40 amber, otherwise red.
                    if (lt.Length > 0) { float latMs = PF(lt.Replace("DELAY ", "").Replace(" ms", ""), 99); Txt(g, lt, fSmall, latMs < 15 ? cGreen : latMs < 40 ? cAmber : cRed, latRect, sfR); }
                }
                if (page == PG_GAIN && !Covered(P_DISP, gainMeter)) DrawGainMeter(g);
                if (page == PG_DYN) DrawGrMeters(g);
                g.Restore(r0);
            }
        }

        // VU mapping -60..0 dB → 0..1
        static float Level(float peak)
        {
            // Peaks at or below 1e-6 return 0 before the logarithm, which would be negative
            // infinity at zero.
            if (peak <= 1e-6f) return 0f;
            float db = (float)(20.0 * Math.Log10(peak));
            // The scale is linear in dB, with −60 dB at 0 and 0 dB at 1: peak 0.1 is −20 dB and
            // gives 0.667. Results are clamped to 0..1.
            float f = (db + 60f) / 60f;
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }

        // berapa segmen menyala untuk level
        static int Segs(float level, int n)
        {
            // Subtracting 0.01 before rounding up keeps float error just above a boundary from
            // lighting an extra segment: level 0.5 with 32 segments gives ceil(15.99) = 16, while
            // 0.51 gives 17. The result is clamped to 0..n.
            int s = (int)Math.Ceiling(level * n - 0.01f);
            return s < 0 ? 0 : (s > n ? n : s);
        }

        // ============================================================
        //  RESIZE -> skala uniform, layout di canvas logis
        // ============================================================
        void UpdateScale()
        {
            int cw = ClientSize.Width, ch = ClientSize.Height;
            // Minimized or very small clients keep the previous scale and layout.
            if (WindowState == FormWindowState.Minimized || cw < 200 || ch < 150) return;
            // The smaller ratio keeps the design inside both dimensions, with a floor of 0.30. LW
            // and LH then cover the whole client: if cw/BW is 1.5 and ch/BH is 1.2, sc is 1.2 and
            // LW is 1.25·BW, so Relayout gets the spare width instead of margins.
            sc = Math.Max(0.30f, Math.Min(cw / BW, ch / BH));
            LW = cw / sc; LH = ch / sc;
            ox = 0f; oy = 0f; // canvas mulai di kiri-atas
            Relayout();
        }

        /// <summary>
        /// Resizing rescales and marks the base bitmap for a full rebuild.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScale(); dirty = true; Invalidate(); }
        /// <summary>
        /// Background erasing is suppressed because OnPaint covers the invalid area with the base
        /// bitmap.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            int cw = ClientSize.Width, ch = ClientSize.Height;
            if (cw < 4 || ch < 4) return;
            // The base bitmap matches the client size in premultiplied ARGB; on a size change it
            // is replaced, the scale is updated and the base is redrawn.
            if (baseBmp == null || baseBmp.Width != cw || baseBmp.Height != ch)
            { if (baseBmp != null) baseBmp.Dispose(); baseBmp = new Bitmap(cw, ch, System.Drawing.Imaging.PixelFormat.Format32bppPArgb); UpdateScale(); dirty = true; }
            // Static chrome is rendered only when dirty; otherwise each paint reuses the cached
            // bitmap.
            if (dirty) { using (Graphics bg = Graphics.FromImage(baseBmp)) RenderBase(bg); dirty = false; }
            Graphics g = e.Graphics;
            g.CompositingMode = CompositingMode.SourceCopy; // blit base harus piksel-1:1
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Only the clip rectangle is copied, pixel for pixel. SourceCopy replaces pixels
            // instead of blending, and SourceOver is set again so the overlay blends.
            g.DrawImage(baseBmp, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
            g.CompositingMode = CompositingMode.SourceOver;
            RenderOverlay(g);
        }

        // render ke bitmap off-screen pada ukuran tertentu
        public Bitmap Snapshot(int w, int h)
        {
            // The caller owns the returned bitmap.
            Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // This changes the live scale and layout fields. After a snapshot the window keeps
            // that layout until UpdateScale runs again, and redraws its base bitmap to match.
            sc = Math.Min(w / BW, h / BH); LW = w / sc; LH = h / sc; ox = 0; oy = 0;
            // The scale set just above has no 0.30 floor, unlike UpdateScale.
            Relayout();
            // RenderOverlay applies ox, oy and sc itself, so the transform RenderBase leaves
            // behind is reset first.
            using (Graphics g = Graphics.FromImage(bmp))
            { RenderBase(g); g.ResetTransform(); RenderOverlay(g); }
            dirty = true;
            return bmp;
        }

        // invalidate rect canvas logis (padding 2 px device untuk anti-aliasing tepi)
        Rectangle Dev(RectangleF r) { return new Rectangle((int)Math.Floor(ox + r.X * sc) - 2, (int)Math.Floor(oy + r.Y * sc) - 2, (int)Math.Ceiling(r.Width * sc) + 5, (int)Math.Ceiling(r.Height * sc) + 5); }
        /// <summary>
        /// Hidden panels are ignored. The panel-local rectangle goes to the canvas through
        /// ToCanvas, then to pixels through Dev, which pads 2 px before and adds 5 px to each size:
        /// x 10 and width 20 at scale 1.5 become x 13 and width 35.
        /// </summary>
        void Inv(int pid, RectangleF local) { if (panels[pid].Visible) Invalidate(Dev(panels[pid].ToCanvas(local))); }
    }
}
