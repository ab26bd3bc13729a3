/*
 * Checks each page of the main display (routing, gain, EQ, crossover, delay, phase and dynamics)
 * and the Processing panel's knobs and LEDs. Tests click the DParam rectangles that Rig finds on
 * panel 2, then read the engine's ChanDsp values or measure a sine passed through ChanProc.Process
 * with Rig.Tone. xUnit creates a new instance for each test, so the constructor gives every test
 * its own folder, form and engine. Edits land on the selected channel, Ins[1], unless a test
 * selects another.
 */
using System;
using System.Drawing;
using Xunit;

namespace TelviRia.Tests {
    // The parameter pages of the main display and the Processing panel, for the selected IN 2.
    public class PageTests {
        readonly MixerForm f;
        readonly Engine e;
        public PageTests() { Rig.Card(); f = Rig.Form(false); e = Rig.Eng(f); }

        [Fact]
        public void RoutingTogglesOneRouteAndAllAtOnce() {
            Rig.Page(f, 1);
            // The toggle for the route from IN 4 to OUT 2; switching it off must leave IN 4's
            // route to OUT 1 on.
            DParam t = Rig.Params(f).Find(d => d.RouteIn == 3 && d.RouteOut == 1);
            Rig.Click(f, Rig.At(f, 2, t.R));
            Assert.False(e.Ins[3].Dsp.Route[1]);
            Assert.True(e.Ins[3].Dsp.Route[0]);
            // SEMUA OFF and SEMUA ON set both routes of every input at once.
            Rig.ClickParam(f, "SEMUA OFF");
            Assert.All(e.Ins, i => Assert.False(i.Dsp.Route[0] || i.Dsp.Route[1]));
            Rig.ClickParam(f, "SEMUA ON");
            Assert.All(e.Ins, i => Assert.True(i.Dsp.Route[0] && i.Dsp.Route[1]));
        }

        [Fact]
        public void GainPageAutoGainTakesTheHeldPeakToMinus12AndResetsClips() {
            Rig.Page(f, 2);
            e.Ins[1].PeakPre = 0.1f;                       // -20 dBFS
            Rig.Call(f, "OnTick", null, EventArgs.Empty);
            // The held peak is -20 dBFS, and -20 + 8 = -12, hence a trim of 8 dB.
            Rig.ClickParam(f, "AUTO GAIN");
            Assert.Equal(8f, e.Ins[1].Dsp.TrimDb);
            Rig.ClickParam(f, "AUTO GAIN");                // held peak used up: no second correction
            Assert.Equal(8f, e.Ins[1].Dsp.TrimDb);
            // A double-click on TRIM puts it back to 0 dB.
            Rig.ClickParam(f, "TRIM", 2);
            Assert.Equal(0f, e.Ins[1].Dsp.TrimDb);
            e.Ins[1].Clips = 3;
            Rig.ClickParam(f, "RESET CLIP");
            Assert.Equal(0, e.Ins[1].Clips);
            // Clicking the right end of the FADER track sets the gain to FaderGain(1).
            Rig.Slide(f, Rig.Param(f, "FADER"), 1);
            Assert.Equal(Engine.FaderGain(1), e.Ins[1].Gain);
        }

        [Fact]
        public void EqPageEditsReachTheSound() {
            ChanDsp d = e.Ins[1].Dsp; ChanProc p = e.Ins[1].Proc;
            // Before any edit, a 0.1 sine at 400 Hz comes through almost unchanged.
            Assert.InRange(Rig.Tone(p, d, 400, false), 0.09f, 0.11f);
            Rig.Page(f, 3);
            Rig.Slide(f, Rig.Param(f, "GAIN"), 1);          // band LM at 400 Hz, +15 dB
            Assert.Equal(15f, d.EqDb[1]);
            // +15 dB is about 5.6 times in amplitude, so 0.1 grows to roughly 0.56.
            Assert.True(Rig.Tone(p, d, 400, false) > 0.4f);
            // BAND ON is toggled off and then back on while the gain is kept, so FLAT is still
            // needed to zero it.
            Rig.ClickParam(f, "BAND ON");
            Assert.InRange(Rig.Tone(p, d, 400, false), 0.09f, 0.11f);
            Rig.ClickParam(f, "BAND ON");
            Rig.ClickParam(f, "FLAT");
            Assert.Equal(0f, d.EqDb[1]);
            Assert.InRange(Rig.Tone(p, d, 400, false), 0.09f, 0.11f);
            Rig.ClickParam(f, "HPF");
            Assert.True(d.HpfOn);
            // With the high-pass on, 20 Hz must come out below 0.06, under 60% of the input.
            Assert.True(Rig.Tone(p, d, 20, false) < 0.06f);
        }

        [Fact]
        public void EqGraphHandlesDragResetAndWheelTheWidth() {
            ChanDsp d = e.Ins[1].Dsp;
            Rig.Page(f, 3);
            Rig.Paint(f);
            // EqHandle gives band 2's handle in panel-local coordinates after Paint has laid out
            // the graph.
            PointF h = (PointF)Rig.Call(f, "EqHandle", 2);
            // Moving the handle 30 px left lowers the frequency below 2500 Hz, 40 px up raises the
            // gain above 5 dB, and the drag also makes band 2 the eqBand.
            Rig.Drag(f, Rig.AtPoint(f, 2, h), Rig.AtPoint(f, 2, new PointF(h.X - 30, h.Y - 40)));
            Assert.True(d.EqHz[2] < 2500f && d.EqDb[2] > 5f);
            Assert.Equal(2, Rig.Get<int>(f, "eqBand"));
            h = (PointF)Rig.Call(f, "EqHandle", 2);
            Rig.Wheel(f, Rig.AtPoint(f, 2, h), 2);
            // Each notch multiplies Q by 1.15, starting from 1, so two notches give 1.3225.
            Assert.Equal(1f * 1.15f * 1.15f, d.EqQ[2], 3);
            // A double-click on the handle resets the band's gain to 0 dB.
            Rig.Click(f, Rig.AtPoint(f, 2, h), 2);
            Assert.Equal(0f, d.EqDb[2]);
        }

        [Fact]
        public void CrossoverPresetAndModeFilterTheOutputs() {
            Rig.Page(f, 4);
            // After the preset, OUT 1 (mode 1) passes almost nothing at 30 Hz and OUT 2 (mode 2)
            // almost nothing at 1 kHz, so mode 1 is the high side and mode 2 the low side.
            Rig.ClickParam(f, "PRESET 2-WAY @100 Hz");
            Assert.Equal(1, e.Outs[0].Dsp.XoMode);
            Assert.Equal(2, e.Outs[1].Dsp.XoMode);
            Assert.True(Rig.Tone(e.Outs[0].Proc, e.Outs[0].Dsp, 30, true) < 0.02f);
            Assert.True(Rig.Tone(e.Outs[1].Proc, e.Outs[1].Dsp, 1000, true) < 0.01f);
            // The option row whose first option is FULL; a click 5% into its width picks that
            // first option, mode 0, which lets 30 Hz through at 0.1 again.
            DParam mode = Rig.Params(f).Find(x => x.Options != null && x.Options[0] == "FULL");
            Rig.Click(f, Rig.At(f, 2, new RectangleF(mode.R.X + mode.R.Width * 0.05f, mode.R.Y, 0, mode.R.Height)));
            Assert.Equal(0, e.Outs[0].Dsp.XoMode);
            Assert.InRange(Rig.Tone(e.Outs[0].Proc, e.Outs[0].Dsp, 30, true), 0.09f, 0.11f);
        }

        [Fact]
        public void DelayPageSetsOutputAndInputDelaysAndResetsThemAll() {
            Rig.Page(f, 5);
            Rig.Slide(f, Rig.Param(f, "OUT 1"), 0.5f);
            Rig.Slide(f, Rig.Param(f, "IN 2"), 0.25f);
            // A click half way along OUT 1's track gives about 500 ms, and a quarter along IN 2's
            // about 250 ms, so both sliders span roughly 0 to 1000 ms.
            Assert.InRange(e.Outs[0].Dsp.DelayMs, 450f, 550f);
            Assert.InRange(e.Ins[1].Dsp.DelayMs, 200f, 300f);
            Rig.ClickParam(f, "RESET SEMUA DELAY");
            Assert.Equal(0f, e.Outs[0].Dsp.DelayMs);
            Assert.Equal(0f, e.Ins[1].Dsp.DelayMs);
        }

        [Fact]
        public void PhasePageTurnsAChannelsPolarity() {
            Rig.Page(f, 6);
            // The tenth Ø BALIK toggle belongs to OUT 2, because the eight inputs come before the
            // two outputs.
            DParam t = Rig.Params(f).FindAll(x => x.OnText == "Ø BALIK")[9];
            Rig.Click(f, Rig.At(f, 2, t.R));
            Assert.True(e.Outs[1].Dsp.Invert);
            float[] b = { 0.5f, 0.5f };
            // Processing a buffer of 0.5 shows the sign flip directly.
            e.Outs[1].Proc.Process(e.Outs[1].Dsp, b, 2, true);
            Assert.Equal(-0.5f, b[0]);
        }

        [Fact]
        public void DynamicsPageGatesInputsAndLimitsAndCompressesOutputs() {
            ChanDsp d = e.Ins[1].Dsp;
            Rig.Page(f, 7);
            Rig.ClickParam(f, "GATE ON");
            Assert.True(d.GateOn);
            // A 0.1 tone, -20 dBFS, is above the gate threshold, so the gate opens.
            Rig.Tone(e.Ins[1].Proc, d, 400, false);
            Assert.True(e.Ins[1].Proc.GateOpen);
            float[] quiet = new float[9600];
            for (int i = 0; i < quiet.Length; i++) quiet[i] = 0.0001f;    // -80 dBFS, under the -50 threshold
            e.Ins[1].Proc.Process(d, quiet, quiet.Length, false);
            Assert.False(e.Ins[1].Proc.GateOpen);
            // After OUT 1 is selected, a click on LIMITER ON must turn the limiter off, so outputs
            // start with it on.
            Rig.Select(f, 8);
            Rig.ClickParam(f, "LIMITER ON");
            Assert.False(e.Outs[0].Dsp.LimOn);
            Rig.ClickParam(f, "COMP ON");
            Assert.True(e.Outs[0].Dsp.CompOn);
            Rig.Tone(e.Outs[0].Proc, e.Outs[0].Dsp, 400, true);           // -20 dBFS, over the -18 threshold knee
            // GrComp must rise above 0 once the tone is over the threshold.
            Assert.True(e.Outs[0].Proc.GrComp > 0f);
        }

        [Fact]
        public void ProcessingPanelKnobsAndLedsEditTheSelectedChannelAndOpenTheirPage() {
            ChanDsp d = e.Ins[1].Dsp;
            // Panel 0's knob for band 2 whose value text starts with Q.
            Ctl width = Rig.Ctl(f, c => c.Pid == 0 && c.Kind == Ctl.KNOB && c.Band == 2 && c.ValText().StartsWith("Q"));
            PointF w = Rig.At(f, width);
            // Dragging 120 px up raises Q above 2 and also switches the display to page 3 with
            // band 2 selected.
            Rig.Drag(f, w, new PointF(w.X, w.Y - 120));
            Assert.True(d.EqQ[2] > 2f);                       // log 0.3..8, not raw Q
            Assert.Equal(3, Rig.Get<int>(f, "page"));
            Assert.Equal(2, Rig.Get<int>(f, "eqBand"));
            // A double-click puts Q back to the band's default, DefQ[2].
            Rig.Click(f, w, 2);
            Assert.Equal(ChanDsp.DefQ[2], d.EqQ[2]);
            // The LED on panel 0 that opens page 3 but belongs to no band switches the high-pass
            // filter.
            Ctl hpf = Rig.Ctl(f, c => c.Pid == 0 && c.Kind == Ctl.LED && c.PageOf != null && c.PageOf() == 3 && c.Band < 0);
            Rig.Click(f, Rig.At(f, hpf));
            Assert.True(d.HpfOn);
            // The compressor threshold knob, found by its -18.0 dB text; five notches up raise it
            // and switch to page 7.
            Ctl comp = Rig.Ctl(f, c => c.Pid == 0 && c.Kind == Ctl.KNOB && c.ValText != null && c.ValText() == "-18.0 dB");
            Rig.Wheel(f, Rig.At(f, comp), 5);
            Assert.True(d.CompThr > -18f);
            Assert.Equal(7, Rig.Get<int>(f, "page"));
        }
    }
}
