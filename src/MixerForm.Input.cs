/*
 * Drives the periodic refresh of the mixer window and maps mouse positions to controls. Each tick
 * reads the peaks the engine collected, zeroes them and folds them into slowly falling meter
 * levels. It then compares what would be shown with the shown* caches and signatures, so only
 * changed regions are invalidated, or the whole base is redrawn through dirty when status text
 * changes. The hit-test helpers work in logical canvas coordinates and rely on rectangles stored
 * during the last draw.
 */
namespace TelviRia
{
    using System.Drawing;
    using System.Windows.Forms;
    using System;
    using System.Text;

    // MixerForm.cs — GUI jendela utama TelviRia. Partial class: file ini berisi rendering presisi-px + input, diparisikan dengan MixerForm.cs.

    internal partial class MixerForm : Form
    {
        // ============================================================
        //  REFRESH LOOP (timer tick) — meter/state di-invalidasi saat berubah
        // ============================================================
        void OnTick(object sender, EventArgs e)
        {
            int i;
            for (i = 0; i < 8; i++)
            {
                // Zeroing the peak after reading it means each tick sees only peaks since the
                // previous tick. Without a higher peak the level falls by 20% per tick: 0.5
                // becomes 0.4, then 0.32.
                float v = eng.Ins[i].Peak; eng.Ins[i].Peak = 0;
                lv[i] = Math.Max(v, lv[i] * 0.8f);
            }
            for (i = 0; i < 2; i++)
            {
                float vl = eng.Outs[i].PeakL, vr = eng.Outs[i].PeakR; eng.Outs[i].PeakL = 0; eng.Outs[i].PeakR = 0;
                lvL[i] = Math.Max(vl, lvL[i] * 0.8f); lvR[i] = Math.Max(vr, lvR[i] * 0.8f);
                // Slots 8 and 9 of lv hold the two outputs, each the louder of its sides; the
                // sides themselves stay in lvL/lvR for the main VU.
                lv[8 + i] = Math.Max(lvL[i], lvR[i]);
            }
            // DSP: peak pra-proses + hold, lalu turun perlahan
            for (i = 0; i < 8; i++) { float v = eng.Ins[i].PeakPre; eng.Ins[i].PeakPre = 0; lvPre[i] = Math.Max(v, lvPre[i] * 0.8f); }
            // Outputs have no separate pre-processing peak, so their post levels are copied in.
            lvPre[8] = lv[8]; lvPre[9] = lv[9];
            for (i = 0; i < NCH; i++)
            {
                // Peak hold: a new high is held for 75 ticks, then shrinks by 10% per tick until
                // the live level reaches it again.
                if (lvPre[i] >= holdPre[i]) { holdPre[i] = lvPre[i]; holdTicks[i] = 75; }
                else if (holdTicks[i] > 0) holdTicks[i]--;
                else holdPre[i] *= 0.9f;
            }
            // Levels and holds keep updating while minimized, but nothing below runs, including
            // toast expiry, status checks and the state save.
            if (WindowState == FormWindowState.Minimized) return;
            // ---------- meter dinamis halaman DSP ----------
            if (panels[P_DISP].Visible)
            {
                if (page == PG_GAIN || page == PG_DYN) // DSP dynamic bars
                {
                    string dy; ChanProc cp;
                    if (page == PG_GAIN)
                        dy = Segs(Level(lvPre[sel]), 240) + "|" + Segs(Level(holdPre[sel]), 600) + "|" + ClipCount(sel);
                    else { cp = Proc(sel); dy = cp.GateOpen + "|" + Math.Round(cp.GrComp, 1) + "|" + Math.Round(cp.GrLim, 1); }
                    // The string is a signature of what the page meters show, so the gain or
                    // gain-reduction areas repaint only when a shown value changes.
                    if (dy != shownPageDyn)
                    { shownPageDyn = dy; if (page == PG_GAIN) { Inv(P_DISP, gainMeter); Inv(P_DISP, gainText); } else { Inv(P_DISP, grLeft); Inv(P_DISP, grRight); } }
                }
            }
            // ---------- toast ----------
            if (toast.Length > 0 && DateTime.Now >= toastUntil) { toast = ""; dirty = true; Invalidate(); }
            // ---------- status berkala: error engine, perangkat resolved, latency ----------
            if ((++tickN) % 6 == 0)
            {
                // Every sixth tick, status, errors, resolved names, device ids and exclusive state
                // are packed into one string; any difference forces a full base redraw because
                // these texts belong to the static layer.
                StringBuilder sg = new StringBuilder();
                for (int n = 0; n < NCH; n++) sg.Append(ChStatus(n)).Append(ChError(n)).Append('|');
                for (int n = 0; n < 8; n++) sg.Append(eng.Ins[n].Resolved).Append(eng.Ins[n].ActiveDeviceId).Append('|');
                for (int n = 0; n < 2; n++) sg.Append(eng.Outs[n].Resolved).Append(eng.Outs[n].ActiveDeviceId).Append(eng.Outs[n].ExclusiveActive).Append(eng.Outs[n].ExclusiveNote).Append('|');
                string sig = sg.ToString();
                if (sig != statusSig) { statusSig = sig; dirty = true; Invalidate(); }
                string lt = LatencyText();
                if (lt != shownLat) { shownLat = lt; Inv(P_DISP, latRect); }
            }
            // ---------- simpan state ----------
            if (DateTime.Now >= saveAt) SaveState();
            // ---------- meter strip ----------
            for (int ch = 0; ch < NCH; ch++)
            {
                // Comparing lit segment counts instead of raw levels means changes within one
                // segment cause no repaint.
                int on = Segs(Level(lv[ch]), StripSegN(ch));
                if (on != shownStrip[ch]) { shownStrip[ch] = on; int pid = StripPanel(ch); Inv(pid, StripMeter(ch)); Inv(pid, StripLeds(ch)); Inv(P_DISP, MiniMeter(ch)); }
            }
            for (i = 0; i < 4; i++) // meter utama VU
            {
                // i picks output i/2 and the side by parity: 0 and 1 are left and right of the
                // first output, 2 and 3 of the second.
                int on = Segs(Level(i % 2 == 0 ? lvL[i / 2] : lvR[i / 2]), 32);
                if (on != shownMain[i]) { shownMain[i] = on; Inv(P_METER, MeterCol(i)); }
            }
            // ---------- virtual-mic leak detect (tiap 50 tick) ----------
            if (tickN % 50 == 0)
            {
                // tickN was already incremented above, so this runs on every 50th tick; a
                // different result redraws the base.
                string dw = CA.DefaultPlaybackVirtual();
                if (dw != leakDevice) { leakDevice = dw; dirty = true; Invalidate(); }
            }
            // ---------- clock ----------
            string clk = DateTime.Now.ToString("HH:mm");
            // Only hours and minutes are compared, so the clock area repaints once a minute.
            if (clk != shownClock) { shownClock = clk; Inv(P_DISP, clockRect); }
        }

        // ============================================================
        //  INPUT — koordinat + hit-test canvas virtual
        // ============================================================
        PointF ToLogical(Point p) { return new PointF((p.X - ox) / sc, (p.Y - oy) / sc); }

        // hit-test kontrol panel: kontrol yang terdaftar terakhir menang
        Ctl HitCtl(int pid, PointF local)
        {
            // Scanning from the end lets the last registered control win where rectangles overlap;
            // other panels' controls are skipped and null means nothing was hit.
            for (int i = ctls.Count - 1; i >= 0; i--)
            {
                Ctl c = ctls[i];
                if (c.Pid != pid) continue;
                // Knobs get a hit area 6 px larger on each side than their drawn
                // rectangle.
                RectangleF h = c.Kind == Ctl.KNOB ? RectangleF.Inflate(c.R, 6, 6) : c.R;
                if (h.Contains(local)) return c;
            }
            return null;
        }

        /// <summary>
        /// Reports whether a display-panel point is over something clickable: a footer cell, a page
        /// parameter, an EQ handle, or on the source page a button or visible non-header list row.
        /// </summary>
        bool OverDisplayItem(int pid, PointF local)
        {
            if (pid != P_DISP) return false;
            for (int ch = 0; ch < NCH; ch++) if (FooterCell(ch).Contains(local)) return true;
            if (page != PG_SRC)
            {
                if (!pageRect.Contains(local)) return false;
                // Inside the EQ graph only a handle counts, not empty graph area.
                if (page == PG_EQ && eqGraph.Contains(local)) return EqHandleAt(local) >= 0;
                return HitParam(local) != null;
            }
            // btnExcl and btnWinName are empty unless DrawInfo drew them, and an empty rectangle
            // contains no point.
            if (btnRefresh.Contains(local) || btnRename.Contains(local) || btnExcl.Contains(local) || btnWinName.Contains(local)) return true;
            if (!listRect.Contains(local)) return false;
            // Row rectangles and Visible flags come from the last DrawDisplay, so rows are tested
            // where they were last painted.
            foreach (ListItem li in items) if (!li.Header && li.Visible && li.R.Contains(local)) return true;
            return false;
        }
    }
}
