/*
 * Builds the control list for the selected mixer page, converts mouse points to values and applies
 * clicks on those controls. BuildPage clears `dps` and calls one page builder. Each builder places
 * controls with getter and setter delegates; the setters write into a `ChanDsp` and call `Touch`.
 * Builders also store layout rectangles (`eqGraph`, `gainMeter`, `grLeft` and others) in fields
 * that the graph helpers and `EqHandle` read. PageMouseDown works only on what the last BuildPage
 * produced, so BuildPage must run before any hit test. A drag starts by setting `dragParam` or
 * `dragEqBand` and turning on `Capture`.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TelviRia {
partial class MixerForm : Form {
    /// <summary>
    /// Maps a pointer X inside the slider's track to t in 0..1. A log slider interpolates
    /// geometrically and a linear one interpolates evenly. With range 20..20000 on a log slider, t
    /// = 0.5 gives 20·√1000 ≈ 632. With range -24..24 on a linear slider, t = 0.5 gives 0. Log
    /// sliders need Min &gt; 0, which holds for every log slider built here. The value is snapped
    /// before it is set.
    /// </summary>
    void SliderFromX(DParam d, float x) {
        RectangleF tr = Track(d);
        float t = Clamp01((x - tr.X) / tr.Width);
        float v = d.Log ? (float)(d.Min * Math.Pow(d.Max / d.Min, t)) : d.Min + t * (d.Max - d.Min);
        d.Set(SnapVal(d, v));
    }

    /// <summary>
    /// Splits the value area into equal segments, one per option. The value area starts after
    /// LabelW when a label is present. Example: R.X = 100, LabelW = 44, Right = 300, four options
    /// gives vx = 144 and w = 39, so x = 200 yields floor(56/39) = 1. A point left of the area or
    /// past the last option returns -1.
    /// </summary>
    int ChoiceIndex(DParam d, float x) {
        float vx = d.R.X + (string.IsNullOrEmpty(d.Label) ? 0 : d.LabelW);
        float w = (d.R.Right - vx) / d.Options.Length;
        int idx = (int)Math.Floor((x - vx) / w);
        return idx < 0 || idx >= d.Options.Length ? -1 : idx;
    }

    DParam HitParam(PointF lp) {
        // Scans from the last added control backwards so the one built last wins where rectangles
        // overlap. Labels and disabled controls are never hit.
        for (int i = dps.Count - 1; i >= 0; i--) {
            DParam d = dps[i];
            if (d.Type != DParam.LABEL && !d.Disabled && d.R.Contains(lp)) {
                return d;
            }
        }
        return null;
    }

    // ---- graph coordinate helpers ----

    static float GX(RectangleF r, double f) {
        // Places a frequency on a log axis spanning three decades, 20 Hz to 20 kHz, with a 6 px
        // margin on each side. Values under 20 Hz are pinned to the left edge, but values above 20
        // kHz are not clamped. For example, 632 Hz gives log10(31.6)/3 ≈ 0.5, which lands in the
        // middle.
        return r.X + 6 + (float)(Math.Log10(Math.Max(20, f) / 20.0) / 3.0) * (r.Width - 12);
    }
    static double GF(RectangleF r, float x) {
        // Inverse of GX. Clamping t to 0..1 keeps the result between 20 Hz and 20 kHz.
        return 20.0 * Math.Pow(1000.0, Clamp01((x - r.X - 6) / (r.Width - 12)));
    }
    static float GY(RectangleF r, double db, double hi, double lo) {
        // Puts `hi` at the top and `lo` at the bottom, inside an 8 px margin. With hi = 18 and lo
        // = -18, 0 dB falls at the vertical center.
        return r.Y + 8 + (float)((hi - db) / (hi - lo)) * (r.Height - 16);
    }
    PointF EqHandle(int b) {
        ChanDsp d = Dsp(sel);
        // EQ handles are drawn on a fixed ±18 dB scale.
        return new PointF(GX(eqGraph, d.EqHz[b]), GY(eqGraph, d.EqDb[b], 18, -18));
    }

    float GainX(float db) {
        // Clamps to -60..0 dB and maps it linearly across the meter. For example, -30 dB lands
        // halfway and anything louder than 0 sits at the right edge.
        return gainMeter.X + (Math.Max(-60f, Math.Min(0f, db)) + 60f) / 60f * gainMeter.Width;
    }

    int EqHandleAt(PointF lp) {
        // Picks the nearest of the four band handles within 16 px, or returns -1. On an exact tie
        // the lower band keeps the pick, because the comparison is strict.
        int best = -1;
        float bd = 16;
        for (int b = 0; b < 4; b++) {
            PointF h = EqHandle(b);
            float d = (float)Math.Sqrt((h.X - lp.X) * (h.X - lp.X) + (h.Y - lp.Y) * (h.Y - lp.Y));
            if (d < bd) {
                bd = d;
                best = b;
            }
        }
        return best;
    }

    void EqDragTo(int b, PointF lp) {
        ChanDsp d = Dsp(sel);
        // Reads the frequency from the log axis. The next steps round it to about three
        // significant digits.
        double f = GF(eqGraph, lp.X);
        double mag = Math.Pow(10, Math.Floor(Math.Log10(f)) - 2); // ~3 angka penting (snap genap di 1 kHz-an)
        // Example: 1234.5 Hz has floor(log10) = 3, so mag = 10 and the result is 1230 Hz.
        f = Math.Round(f / mag) * mag;
        // Inverse of GY with the same fixed +18/-18 range and 8 px margins.
        double db = 18 - (lp.Y - eqGraph.Y - 8) / (eqGraph.Height - 16) * 36.0;
        d.EqHz[b] = (float)Math.Max(20, Math.Min(20000, f));
        // Gain is stored in 0.5 dB steps and limited to ±15 dB, even though the graph shows ±18
        // dB.
        d.EqDb[b] = (float)(Math.Round(Math.Max(-15, Math.Min(15, db)) * 2) / 2);
        d.Touch();
    }

    /// <summary>
    /// Uses the held linear peak in `holdPre` for the channel. Below 0.001 (-60 dBFS) it only shows
    /// a hint and changes nothing.
    /// </summary>
    void AutoGain(int ch) {
        float pre = holdPre[ch];
        if (pre < 0.001f) {
            Toast("Belum ada sinyal - bicara / putar audio 2-3 detik, lalu tekan AUTO GAIN");
            return;
        }
        ChanDsp d = Dsp(ch);
        float pdb = (float)(20 * Math.Log10(pre));
        // Shifts TRIM by exactly the distance from the measured peak to -12 dBFS. Example: a peak
        // of 0.5 is about -6.02 dBFS, so a trim of 0 becomes -5.98, which rounds to -6.0.
        float nt = d.TrimDb + (-12f - pdb);
        d.TrimDb = Math.Max(-24f, Math.Min(24f, (float)Math.Round(nt * 2) / 2f));
        d.Touch();
        // Clears the hold so the next AUTO GAIN measures fresh signal instead of the old peak.
        holdPre[ch] = 0;
        holdTicks[ch] = 0;
        Toast("TRIM " + ChTag(ch) + " diatur ke " + FmtDb(d.TrimDb) + "  (target puncak -12 dBFS)");
    }

    /// <summary>
    /// Mode numbers follow the crossover choice list: 0 FULL, 1 TOP, 2 SUB, 3 BAND. Output 0 gets a
    /// 100 Hz high-pass and output 1 a 100 Hz low-pass, both at 24 dB.
    /// </summary>
    void Preset2Way() {
        ChanDsp t = eng.Outs[0].Dsp;
        t.XoMode = 1;
        t.XoHpHz = 100;
        t.XoSlope = 24;
        t.Touch();
        ChanDsp s = eng.Outs[1].Dsp;
        s.XoMode = 2;
        s.XoLpHz = 100;
        s.XoSlope = 24;
        s.Touch();
        Toast("Crossover 2-way: OUT 1 = TOP (di atas 100 Hz), OUT 2 = SUB (di bawah 100 Hz)");
    }

    // ---- pages ----

    void BuildPage() {
        // Clearing first keeps controls from the previous page from being hit. The source page and
        // a page area narrower than 40 px leave the list empty.
        dps.Clear();
        if (page == PG_SRC || pageRect.Width < 40) {
            return;
        }
        // Insets the page by 6 px left and right and 5 px top and bottom.
        RectangleF pr = RectangleF.Inflate(pageRect, -6, -5);
        switch (page) {
            case PG_ROUTE: BuildRouting(pr); break;
            case PG_GAIN: BuildGain(pr); break;
            case PG_EQ: BuildEq(pr); break;
            case PG_XO: BuildXover(pr); break;
            case PG_DLY: BuildDelay(pr); break;
            case PG_PH: BuildPhase(pr); break;
            case PG_DYN: BuildDyn(pr); break;
        }
    }

    void BuildRouting(RectangleF pr) {
        PText(new RectangleF(pr.X, pr.Y, pr.Width, 14), "Klik kotak untuk menyambung / memutus jalur  INPUT → OUTPUT", cDim);
        float lw = 92;
        float headY = pr.Y + 18;
        float btnH = 20;
        // A 92 px label column, then eight equal columns, one per input.
        float cw = (pr.Width - lw) / 8;
        float headH = 30;
        float top = headY + headH;
        // Row height for the two output rows fills the space above the bottom buttons, with a 22
        // px minimum.
        float gy = Math.Max(22f, (pr.Bottom - btnH - 6 - headY - headH) / 2f);
        for (int n = 0; n < 8; n++) {
            DParam h = PText(new RectangleF(pr.X + lw + n * cw + 2, headY, cw - 4, headH), "IN " + (n + 1), cText);
            h.Sub = ChName(n);
            h.Center = true;
        }
        for (int p = 0; p < 2; p++) {
            float y = top + p * gy;
            DParam ho = PText(new RectangleF(pr.X, y, lw - 6, gy), "OUT " + (p + 1), p == 0 ? cTeal : cAmber);
            ho.Sub = ChName(8 + p);
            for (int n = 0; n < 8; n++) {
                // Fresh locals per iteration give each binding its own input/output pair.
                int inn = n, outp = p;
                RouteBinding rb = new RouteBinding { In = inn, Out = outp, Owner = this };
                DParam t = PToggle(new RectangleF(pr.X + lw + n * cw + 3, y + 3, cw - 6, gy - 6), "",
                    rb.Get, rb.Set);
                // Stores the route on the toggle itself so other code can tell which crosspoint it
                // belongs to.
                t.RouteIn = inn;
                t.RouteOut = outp;
                t.OnText = "ON";
                t.OffText = "OFF";
            }
        }
        float bx = pr.X + lw;
        // Sets all sixteen crosspoints through the engine.
        PButton(new RectangleF(bx, pr.Bottom - btnH, 120, btnH), "SEMUA ON", () => {
            for (int nn = 0; nn < 8; nn++)
                for (int pp = 0; pp < 2; pp++) {
                    eng.SetRoute(nn, pp, true);
                }
        });
        PButton(new RectangleF(bx + 126, pr.Bottom - btnH, 120, btnH), "SEMUA OFF", () => {
            for (int nn = 0; nn < 8; nn++)
                for (int pp = 0; pp < 2; pp++) {
                    eng.SetRoute(nn, pp, false);
                }
        });
    }

    void BuildGain(RectangleF pr) {
        int ch = sel;
        ChanDsp d = Dsp(ch);
        float lw = (float)Math.Floor(pr.Width * 0.55f);
        float cx = pr.X + lw + 12;
        float cw = pr.Right - cx;
        // Inputs (channels below 8) are metered after trim and processing but before the fader.
        // Outputs are metered after all processing.
        PText(new RectangleF(pr.X, pr.Y, lw, 14), (ch < 8 ? "LEVEL " + ChTag(ch) + "  (setelah TRIM & proses, sebelum fader)" : "LEVEL " + ChTag(ch) + "  (setelah semua proses)"),
              cDim);
        // These rectangles are kept in fields; GainX reads `gainMeter` to place values.
        gainMeter = new RectangleF(pr.X, pr.Y + 18, lw, 18);
        gainText = new RectangleF(pr.X, pr.Y + 52, lw, 18);
        DParam desc = PText(new RectangleF(pr.X, pr.Y + 74, lw, Math.Max(28, pr.Bottom - pr.Y - 74)),
             "Ideal: puncak di zona KUNING (-18 s/d -6 dBFS). Hijau = terlalu kecil (noise ikut naik), MERAH = terlalu keras, suara bisa pecah.", cDim);
        desc.Wrap = true;
        float rh = Math.Min(30f, pr.Height / 5f);
        PSlider(Rw(cx, pr.Y, cw, rh, 0), "TRIM", -24, 24, 0, 0.5f, false, () => d.TrimDb, v => {
            d.TrimDb = v;
            d.Touch();
        }, FmtDb);
        // The fader is read and written through GetFader/SetFader rather than the DSP object, and
        // its default is 0.75.
        PSlider(Rw(cx, pr.Y, cw, rh, 1), "FADER", 0, 1, 0.75f, 0.005f, false, () => GetFader(ch), v => SetFader(ch, v),
                v => Engine.FaderText(v));
        RectangleF r2 = Rw(cx, pr.Y, cw, rh, 2);
        // Each lambda captures `ch` as it was when the page was built.
        PButton(new RectangleF(r2.X, r2.Y + 3, r2.Width / 2 - 3, rh - 6), "AUTO GAIN", () => AutoGain(ch));
        PButton(new RectangleF(r2.X + r2.Width / 2 + 3, r2.Y + 3, r2.Width / 2 - 3, rh - 6), "RESET CLIP", () => ResetClips(ch));
        DParam tip = PText(new RectangleF(cx, pr.Y + 3 * rh + 2, cw, pr.Bottom - (pr.Y + 3 * rh + 2)),
             "AUTO GAIN mengatur TRIM supaya puncak ≈ -12 dBFS. Bicara / putar musik 2-3 detik dulu.", cDim);
        tip.Wrap = true;
    }

    void BuildEq(RectangleF pr) {
        int ch = sel;
        ChanDsp d = Dsp(ch);
        bool isOut = ch >= 8;
        float gw = (float)Math.Floor(pr.Width * 0.5f);
        // The EQ graph takes the left half of the page; EqHandle and EqDragTo use this rectangle.
        eqGraph = new RectangleF(pr.X, pr.Y, gw, pr.Height);
        float cx = pr.X + gw + 12;
        float cw = pr.Right - cx;
        float rh = pr.Height / 6f;
        EqBinding eb = new EqBinding { dsp = d, Owner = this };
        DParam pband = PChoice(Rw(cx, pr.Y, cw, rh, 0), "BAND", BandNames, () => eqBand, v => eqBand = v);
        pband.LabelW = 44;
        // The bound accessors read eqBand when they are called. The sliders therefore follow
        // whichever band is currently selected, and the default also comes from that band.
        DParam pf = PSlider(Rw(cx, pr.Y, cw, rh, 1), "FREQ", 20, 20000, ChanDsp.DefHz[eqBand], 0, true,
            eb.GetHz, eb.SetHz, FmtHz);
        pf.LabelW = 44;
        PSlider(Rw(cx, pr.Y, cw, rh, 2), "GAIN", -15, 15, 0, 0.5f, false, eb.GetDb, eb.SetDb,
                FmtDb).LabelW = 44;
        DParam pq = PSlider(Rw(cx, pr.Y, cw, rh, 3), "WIDTH", 0.3f, 8, ChanDsp.DefQ[eqBand], 0, true,
                eb.GetQ, eb.SetQ, v => "Q " + v.ToString("0.00", CultureInfo.InvariantCulture));
        pq.LabelW = 44;
        RectangleF rg = Rw(cx, pr.Y, cw, rh, 4);
        float bw = (rg.Width - 12) / 3;
        PToggle(new RectangleF(rg.X, rg.Y + 3, bw, rh - 6), "EQ ON", eb.GetEqOn, eb.SetEqOn);
        PToggle(new RectangleF(rg.X + bw + 6, rg.Y + 3, bw, rh - 6), "BAND ON", eb.GetBandOn, eb.SetBandOn);
        PButton(new RectangleF(rg.X + 2 * (bw + 6), rg.Y + 3, bw, rh - 6), "FLAT", eb.Flat);
        RectangleF rfl = Rw(cx, pr.Y, cw, rh, 5);
        // The per-channel HPF row exists only for inputs. Outputs get their filtering on the
        // crossover page.
        if (!isOut) {
            PToggle(new RectangleF(rfl.X, rfl.Y + 3, 60, rh - 6), "HPF", eb.GetHpfOn, eb.SetHpfOn);
            DParam ph = PSlider(new RectangleF(rfl.X + 66, rfl.Y, rfl.Width - 66, rh), "", 20, 400, 80, 0, true,
                eb.GetHpfHz, eb.SetHpfHz, FmtHz);
            ph.LabelW = 0;
            ph.ValueW = 56;
            // The HPF slider stays usable but is drawn dimmed while the HPF is off.
            ph.Dim = !d.HpfOn;
        } else {
            PText(rfl, "HPF / LPF speaker diatur di halaman CROSSOVER", cDim);
        }
    }

    void BuildXover(RectangleF pr) {
        float gw = (float)Math.Floor(pr.Width * 0.34f);
        xoGraph = new RectangleF(pr.X, pr.Y, gw, pr.Height);
        float cx = pr.X + gw + 10;
        float cw = (pr.Right - cx - 10) / 2;
        float rh = pr.Height / 6f;
        // Index in this list is the stored XoMode value.
        string[] modes = { "FULL", "TOP", "SUB", "BAND" };
        string[] slopes = { "12 dB", "24 dB", "48 dB" };
        for (int o = 0; o < 2; o++) {
            ChanDsp d = eng.Outs[o].Dsp;
            float bx = cx + o * (cw + 10);
            RectangleF r = Rw(bx, pr.Y, cw, rh, 0);
            string nm = "OUT " + (o + 1) + "  ·  " + ChName(8 + o);
            PText(r, nm, o == 0 ? cTeal : cAmber);
            PChoice(Rw(bx, pr.Y, cw, rh, 1), "", modes, () => d.XoMode, v => {
                d.XoMode = v;
                d.Touch();
            });
            DParam hph = PSlider(Rw(bx, pr.Y, cw, rh, 2), "HPF", 20, 2000, 100, 0, true, () => d.XoHpHz, v => {
                d.XoHpHz = v;
                d.Touch();
            }, FmtHz);
            hph.LabelW = 30;
            hph.ValueW = 58;
            // HPF is enabled only for TOP or BAND, and LPF only for SUB or BAND. These flags are
            // computed when the page is built, so HitParam sees the mode as it was at that time.
            hph.Disabled = d.XoMode != 1 && d.XoMode != 3;
            DParam hpl = PSlider(Rw(bx, pr.Y, cw, rh, 3), "LPF", 40, 20000, 100, 0, true, () => d.XoLpHz, v => {
                d.XoLpHz = v;
                d.Touch();
            }, FmtHz);
            hpl.LabelW = 30;
            hpl.ValueW = 58;
            hpl.Disabled = d.XoMode != 2 && d.XoMode != 3;
            // Maps any stored slope to the nearest list entry from below. For example, 12 or less
            // shows as "12 dB" and 18 shows as "24 dB".
            PChoice(Rw(bx, pr.Y, cw, rh, 4), "", slopes, () => d.XoSlope <= 12 ? 0 : (d.XoSlope <= 24 ? 1 : 2),
                    v => {
                d.XoSlope = v == 0 ? 12 : (v == 1 ? 24 : 48);
                d.Touch();
            });
        }
        RectangleF pre = Rw(cx, pr.Y, pr.Right - cx, rh, 5);
        PButton(new RectangleF(pre.X, pre.Y + 3, 170, rh - 6), "PRESET 2-WAY @100 Hz", Preset2Way);
        PText(new RectangleF(pre.X + 178, pre.Y, pre.Width - 178, rh),
              "TOP = speaker utama, SUB = subwoofer, BAND = mid", cDim);
    }

    void BuildDelay(RectangleF pr) {
        float rh = pr.Height / 6f;
        DParam desc = PText(Rw(pr.X, pr.Y, pr.Width, rh, 0),
             "Delay SENGAJA untuk menyelaraskan speaker / video (beda dengan latency).  1 ms ≈ 34 cm jarak suara.", cDim);
        // Output delays occupy rows 1 and 2. Row 3 is either the selected input's delay or a hint.
        for (int o = 0; o < 2; o++) {
            ChanDsp d = eng.Outs[o].Dsp;
            DParam hp = PSlider(Rw(pr.X, pr.Y, pr.Width, rh, 1 + o), "OUT " + (o + 1), 0, 1000, 0, 0.5f, false,
                () => d.DelayMs, v => {
                d.DelayMs = v;
                d.Touch();
            }, FmtDelay);
            hp.LabelW = 62;
            hp.ValueW = 130;
            // Mouse-wheel steps are 1 ms while drag snapping is 0.5 ms.
            hp.WheelStep = 1;
        }
        if (sel < 8) {
            ChanDsp d = Dsp(sel);
            DParam hp = PSlider(Rw(pr.X, pr.Y, pr.Width, rh, 3), ChTag(sel), 0, 1000, 0, 0.5f, false, () => d.DelayMs, v => {
                d.DelayMs = v;
                d.Touch();
            }, FmtDelay);
            hp.LabelW = 62;
            hp.ValueW = 130;
            hp.WheelStep = 1;
        } else {
            PText(Rw(pr.X, pr.Y, pr.Width, rh, 3),
                  "Pilih channel IN (klik layar channel) untuk delay per input, misalnya menyamakan mic dengan video.", cDim);
        }
        RectangleF rr = Rw(pr.X, pr.Y, pr.Width, rh, 4);
        // Resets delay on every channel, inputs and outputs, not just the ones shown.
        PButton(new RectangleF(rr.X + 62, rr.Y + 3, 160, rh - 6), "RESET SEMUA DELAY", () => {
            for (int c = 0; c < NCH; c++) {
                Dsp(c).DelayMs = 0;
                Dsp(c).Touch();
            }
        });
        PText(Rw(pr.X, pr.Y, pr.Width, rh, 5),
              "Contoh: OUT 1 headphone Bluetooth telat ±200 ms → beri delay ±200 ms di OUT 2 (speaker kabel) supaya sinkron.", cDim);
    }

    void BuildPhase(RectangleF pr) {
        DParam desc = PText(new RectangleF(pr.X, pr.Y, pr.Width, 30),
             "Ø = balik fase (polarity 180°). Pakai kalau bass / suara jadi tipis saat dua sumber atau dua speaker digabung.", cDim);
        desc.Wrap = true;
        // Width is split into tenths, one column per channel. Channels 8 and up get the teal
        // label.
        float cw = pr.Width / 10f;
        float by = pr.Y + 36;
        // Toggle height is clamped to 22..44 px.
        float bh = Math.Max(22f, Math.Min(44f, pr.Height - 36 - 50));
        for (int n = 0; n < NCH; n++) {
            int c = n;
            DParam lb = PText(new RectangleF(pr.X + n * cw + 2, by, cw - 4, 14), ChTag(n), c >= 8 ? cTeal : cText);
            lb.Center = true;
            DParam t = PToggle(new RectangleF(pr.X + n * cw + 3, by + 16, cw - 6, bh), "",
                () => Dsp(c).Invert, v => {
                Dsp(c).Invert = v;
                Dsp(c).Touch();
            });
            t.OnText = "Ø BALIK";
            t.OffText = "NORMAL";
            DParam pt = PText(new RectangleF(pr.X + n * cw + 2, by + 18 + bh, cw - 4, 14), ChName(n), cDim);
            pt.Center = true;
        }
        DParam tip = PText(new RectangleF(pr.X, pr.Bottom - 28, pr.Width, 28),
             "Tips: crossover 12 dB/okt biasanya butuh speaker SUB dibalik (Ø BALIK) supaya menyatu di titik crossover.", cDim);
        tip.Wrap = true;
    }

    void BuildDyn(RectangleF pr) {
        int ch = sel;
        ChanDsp d = Dsp(ch);
        bool isOut = ch >= 8;
        float cw = (pr.Width - 14) / 2;
        float px1 = pr.X;
        float px2 = pr.X + cw + 14;
        float rh = pr.Height / 6f;

        RectangleF rg = Rw(px1, pr.Y, cw, rh, 0);
        // The left column holds a gate for inputs and a limiter for outputs. The compressor column
        // on the right is built for both.
        if (!isOut) {
            PToggle(new RectangleF(rg.X, rg.Y + 3, 92, rh - 6), "GATE ON", () => d.GateOn, v => {
                d.GateOn = v;
                d.Touch();
            });
            // Level rectangles sit beside the ON toggles and are kept in fields.
            grLeft = new RectangleF(rg.X + 100, rg.Y + 3, cw - 100, rh - 6);
            Sl(Rw(px1, pr.Y, cw, rh, 1), "THRESH", -80, 0, -50, 0.5f, false, () => d.GateThr, v => {
                d.GateThr = v;
                d.Touch();
            }, FmtDbfs, !d.GateOn);
            Sl(Rw(px1, pr.Y, cw, rh, 2), "RELEASE", 10, 1000, 150, 0, true, () => d.GateRelMs, v => {
                d.GateRelMs = v;
                d.Touch();
            }, FmtMs, !d.GateOn);
            DParam gd = PText(new RectangleF(px1, pr.Y + 3 * rh + 2, cw, pr.Bottom - pr.Y - 3 * rh - 2),
                 "GATE menutup suara saat di bawah THRESH: membuang noise kipas / ruangan saat tidak bicara.", cDim);
            gd.Wrap = true;
        } else {
            PToggle(new RectangleF(rg.X, rg.Y + 3, 92, rh - 6), "LIMITER ON", () => d.LimOn, v => {
                d.LimOn = v;
                d.Touch();
            });
            grLeft = new RectangleF(rg.X + 100, rg.Y + 3, cw - 100, rh - 6);
            Sl(Rw(px1, pr.Y, cw, rh, 1), "CEILING", -24, 0, -1, 0.5f, false, () => d.LimCeil, v => {
                d.LimCeil = v;
                d.Touch();
            }, FmtDbfs, !d.LimOn);
            Sl(Rw(px1, pr.Y, cw, rh, 2), "RELEASE", 10, 1000, 80, 0, true, () => d.LimRelMs, v => {
                d.LimRelMs = v;
                d.Touch();
            }, FmtMs, !d.LimOn);
            DParam gd = PText(new RectangleF(px1, pr.Y + 3 * rh + 2, cw, pr.Bottom - pr.Y - 3 * rh - 2),
                 "LIMITER = batas maksimal (atap). Melindungi speaker, amplifier & telinga dari lonjakan suara.", cDim);
            gd.Wrap = true;
        }

        RectangleF rg2 = Rw(px2, pr.Y, cw, rh, 0);
        PToggle(new RectangleF(rg2.X, rg2.Y + 3, 92, rh - 6), "COMP ON", () => d.CompOn, v => {
            d.CompOn = v;
            d.Touch();
        });
        grRight = new RectangleF(rg2.X + 100, rg2.Y + 3, cw - 100, rh - 6);
        bool comDim = !d.CompOn;
        Sl(Rw(px2, pr.Y, cw, rh, 1), "THRESH", -60, 0, -18, 0.5f, false, () => d.CompThr, v => {
            d.CompThr = v;
            d.Touch();
        }, FmtDbfs, comDim);
        Sl(Rw(px2, pr.Y, cw, rh, 2), "RATIO", 1, 20, 3, 0, true, () => d.CompRatio,
           v => {
            d.CompRatio = v;
            d.Touch();
        },
           v => v.ToString("0.0", CultureInfo.InvariantCulture) + " : 1", comDim);
        Sl(Rw(px2, pr.Y, cw, rh, 3), "ATTACK", 0.1f, 100, 10, 0, true, () => d.CompAttMs,
           v => {
            d.CompAttMs = v;
            d.Touch();
        },
           FmtMs, comDim);
        Sl(Rw(px2, pr.Y, cw, rh, 4), "RELEASE", 10, 1000, 150, 0, true, () => d.CompRelMs,
           v => {
            d.CompRelMs = v;
            d.Touch();
        }, FmtMs, comDim);
        Sl(Rw(px2, pr.Y, cw, rh, 5), "MAKEUP", 0, 24, 0, 0.5f, false, () => d.CompMakeup, v => {
            d.CompMakeup = v;
            d.Touch();
        },
           FmtDb, comDim);
    }

    // ---- mouse ----

    void PageMouseDown(PointF lp, int clicks) {
        // Clicks inside the EQ graph are consumed even when no handle is near, so controls under
        // the graph are never hit.
        if (page == PG_EQ && eqGraph.Contains(lp)) {
            int h = EqHandleAt(lp);
            if (h >= 0) {
                eqBand = h;
                // A double-click on a handle resets that band's gain to 0 dB. A single click
                // selects the band and starts a drag.
                if (clicks == 2) {
                    ChanDsp d = Dsp(sel);
                    d.EqDb[h] = 0;
                    d.Touch();
                    MarkSave();
                } else {
                    dragEqBand = h;
                    Capture = true;
                }
                dirty = true;
                Invalidate();
            }
            return;
        }
        DParam hit = HitParam(lp);
        if (hit == null) {
            return;
        }
        switch (hit.Type) {
            case DParam.SLIDER:
                // A double-click restores the slider's default; otherwise the value jumps to the
                // pointer and a drag begins.
                if (clicks == 2) {
                    hit.Set(hit.Def);
                } else {
                    SliderFromX(hit, lp.X);
                    dragParam = hit;
                    Capture = true;
                }
                break;
            case DParam.TOGGLE:
                hit.SetB(!hit.GetB());
                break;
            case DParam.CHOICE: {
                    int ix = ChoiceIndex(hit, lp.X);
                    // A click on a gap outside the options leaves the choice unchanged.
                    if (ix >= 0) {
                        hit.SetI(ix);
                    }
                }
                break;
            case DParam.BUTTON:
                if (hit.Click != null) {
                    hit.Click();
                }
                break;
        }
        // Every hit control marks the state for saving and schedules a repaint, even when a choice
        // click changed nothing.
        MarkSave();
        dirty = true;
        Invalidate();
    }

}

}
