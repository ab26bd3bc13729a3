/*
 * Drives the mixer window through its private mouse handlers, via Rig, to check strip controls,
 * panel dragging, snapping and resizing, and the layout context menu. It also covers settings
 * saved to and reloaded from telviria.cfg, the snapshot mode of Program.Main, and the knobs and
 * buttons of the drawn hardware panels. Click points come from each control's rectangle on its
 * panel, converted to canvas pixels by Rig.At. Every test starts on a new temporary folder, so a
 * settings file written by one test is never read by another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelviRia.Tests {
    // Strips, panels and their layout, settings, the demo picture and the drawn hardware panels.
    public class LayoutTests {
        [Fact]
        public void StripFaderMuteSelectAndRename() {
            Rig.Card();
            MixerForm f = Rig.Form(false);
            Engine e = Rig.Eng(f);
            // The fader of strip 5, pressed on its cap below so the press starts a drag rather
            // than a jump.
            Ctl fader = Rig.Ctl(f, c => c.Kind == Ctl.FADER && c.Ch == 5);
            // FaderY gives the cap's y for a value of 0.75 in panel-local coordinates; x is then
            // taken from the control's centre.
            PointF cap = Rig.AtPoint(f, fader.Pid, new PointF(0, (float)Rig.Call(f, "FaderY", 5, 0.75f)));
            cap.X = Rig.At(f, fader).X;
            // Dragging 80 px down lowers the fader below 0.6, and Gain is expected to follow
            // exactly through FaderGain.
            Rig.Drag(f, cap, new PointF(cap.X, cap.Y + 80));
            Assert.True(e.Ins[5].Fader < 0.6f);
            Assert.Equal(Engine.FaderGain(e.Ins[5].Fader), e.Ins[5].Gain);
            Rig.Wheel(f, Rig.At(f, fader), 1);
            // A double-click resets the fader to 0.75 whatever the wheel notch did before it.
            Rig.Click(f, Rig.At(f, fader), 2);
            Assert.Equal(0.75f, e.Ins[5].Fader);
            Rig.Click(f, Rig.At(f, Rig.Ctl(f, c => c.Kind == Ctl.MUTE && c.Ch == 5)));
            Assert.True(e.Ins[5].Mute);
            Rig.Select(f, 5);
            Assert.Equal(5, Rig.Get<int>(f, "sel"));
            // Clicking channel 9's footer cell on panel 2 selects OUT 2 just as its LCD would.
            Rig.Click(f, Rig.At(f, 2, (RectangleF)Rig.Call(f, "FooterCell", 9)));
            Assert.Equal(9, Rig.Get<int>(f, "sel"));
            Answer(f, "Speaker Kamar");
            Assert.Equal("Speaker Kamar", Rig.Call(f, "ChName", 9));
            Answer(f, "");                                    // empty = automatic name again
            Assert.Equal("—", Rig.Call(f, "ChName", 9));
        }

        // Clicks GANTI NAMA and answers the dialog it opens.
        static void Answer(MixerForm f, string name) {
            // The dialog opens modally inside the click below, so this timer, ticking through that
            // dialog's message loop every 50 ms, is what fills it in and accepts it.
            Timer t = new Timer { Interval = 50 };
            t.Tick += (s, a) => {
                // The open forms are copied first, because accepting the dialog closes it and
                // changes Application.OpenForms while the loop runs.
                foreach (Form d in new List<Form>(Application.OpenForms.Cast<Form>()))
                    if (d.Text.StartsWith("Ganti nama")) {
                        // Stopped before answering so that a later tick cannot answer a second
                        // time while the dialog is closing.
                        t.Stop();
                        foreach (Control c in d.Controls) if (c is TextBox) c.Text = name;
                        ((Button)d.AcceptButton).PerformClick();
                    }
            };
            t.Start();
            // Paint lays out btnRename before its rectangle is read.
            Rig.Paint(f);
            Rig.Click(f, Rig.At(f, 2, Rig.Get<RectangleF>(f, "btnRename")));
            t.Dispose();
        }

        [Fact]
        public void PanelsDragSnapResizeWithNeighboursCloseFloatAndLock() {
            Rig.Card();
            MixerForm f = Rig.Form(false);
            List<Panel> ps = Rig.Panels(f);
            Panel fx = ps[5], mon = ps[4];
            RectangleF r0 = fx.Rect;
            // Pressing 10 px below the top edge grabs the panel itself; a 300 px drop must move it
            // more than 250 px down.
            Rig.Drag(f, new PointF(r0.X + 40, r0.Y + 10), new PointF(r0.X + 40, r0.Y + 310));
            Assert.True(fx.Rect.Y > r0.Y + 250);
            // dropped 4 px off the monitor's right edge: snaps to the 6 px gap
            float dx = mon.Rect.Right + 10 - fx.Rect.X;
            // The drop keeps the original top y, so only the horizontal snap is exercised.
            Rig.Drag(f, new PointF(fx.Rect.X + 40, fx.Rect.Y + 10), new PointF(fx.Rect.X + 40 + dx, r0.Y + 10));
            Assert.Equal(mon.Rect.Right + 6, fx.Rect.X, 2);
            // the right edge of Input 1-4 pulls Input 5-8's left edge along
            Panel in1 = ps[7], in2 = ps[8];
            // Pressing 1 px inside the right edge grabs that edge; pulling it 40 px left must keep
            // a 6 px gap because the neighbour's left edge moves with it.
            Rig.Drag(f, new PointF(in1.Rect.Right - 1, in1.Rect.Y + 200), new PointF(in1.Rect.Right - 41, in1.Rect.Y + 200));
            Assert.Equal(in1.Rect.Right + 6, in2.Rect.X, 2);
            // The float button puts the panel back at DefaultN, and the close button then hides
            // it.
            Rig.Click(f, new PointF(fx.FloatBtn.X + 8, fx.FloatBtn.Y + 8));
            Assert.Equal(fx.DefaultN, fx.N);
            Rig.Click(f, new PointF(fx.CloseBtn.X + 8, fx.CloseBtn.Y + 8));
            Assert.False(fx.Visible);
            RectangleF lockBtn = Rig.Get<RectangleF>(f, "btnLock");
            // With the layout locked, a 200 px drag of the monitor leaves its rectangle unchanged.
            Rig.Click(f, new PointF(lockBtn.X + 5, lockBtn.Y + 5));
            r0 = mon.Rect;
            Rig.Drag(f, new PointF(r0.X + 30, r0.Y + 10), new PointF(r0.X + 30, r0.Y + 210));
            Assert.Equal(r0, mon.Rect);
        }

        [Fact]
        public void LayoutMenuShowsHidesShowsAllLocksAndResets() {
            Rig.Card();
            MixerForm f = Rig.Form(false);
            List<Panel> ps = Rig.Panels(f);
            // The form is shown here, and closed in finally, because the layout menu is displayed
            // on it.
            f.Show();
            try {
                // Reopens the menu on each call and returns the first entry whose text starts with
                // the given words, or null if none does.
                Func<string, ToolStripItem> item = text => {
                    Rig.Call(f, "ShowLayoutMenu", new Point(10, 10));
                    ContextMenuStrip m = Rig.Get<ContextMenuStrip>(f, "layoutMenu");
                    foreach (ToolStripItem i in m.Items) if (i.Text.StartsWith(text)) return i;
                    return null;
                };
                // The Nav entry hides panel 6, and Tampilkan semua panel shows it again.
                item("Nav").PerformClick();
                Assert.False(ps[6].Visible);
                item("Tampilkan semua panel").PerformClick();
                Assert.True(ps[6].Visible);
                item("Kunci layout").PerformClick();
                Assert.True(Rig.Get<bool>(f, "locked"));
                // Panel 3 is moved while the layout is locked, and Reset layout must still put it
                // back at DefaultN.
                ps[3].N = new RectangleF(0.5f, 0.5f, 0.1f, 0.1f);
                item("Reset layout").PerformClick();
                Assert.Equal(ps[3].DefaultN, ps[3].N);
            } finally { f.Close(); }
        }

        [Fact]
        public void SettingsAreSavedAfterAChangeAndOnCloseAndRestoredAtStart() {
            string dir = Rig.Card();
            MixerForm f = Rig.Form(true);
            Engine e = Rig.Eng(f);
            Rig.Select(f, 3);
            Rig.Choose(f, Rig.Mic);
            Rig.Wheel(f, Rig.At(f, Rig.Ctl(f, c => c.Kind == Ctl.FADER && c.Ch == 3)), -5);
            // Waiting 900 ms and then ticking lets the save that follows a change run; in the
            // file, IN 4's Mic source is stored as in4.type=1.
            System.Threading.Thread.Sleep(900);
            Rig.Call(f, "OnTick", null, EventArgs.Empty);
            string cfg = Path.Combine(dir, "config", "TelviRia", "telviria.cfg");
            Assert.Contains("in4.type=1", File.ReadAllText(cfg));
            // These edits come after that save, so the trim, label, page and panel 10's visibility
            // are kept only by the save when the form closes.
            e.Ins[3].Dsp.TrimDb = 6; e.Ins[3].Label = "Vokal";
            Rig.Page(f, 5);
            Rig.Panels(f)[10].Visible = false;
            Rig.Close(f);
            // A new form on the same folder reads the file back.
            f = Rig.Form(true);
            e = Rig.Eng(f);
            try {
                Assert.Equal(SrcType.Mic, e.Ins[3].Src.Type);
                Assert.Equal(0.65f, e.Ins[3].Fader, 3);
                Assert.Equal(Engine.FaderGain(0.65f), e.Ins[3].Gain);
                Assert.Equal(6f, e.Ins[3].Dsp.TrimDb);
                Assert.Equal("Vokal", e.Ins[3].Label);
                // IN 1 is still expected to start muted, and OUT 1 keeps the empty device id that
                // means the default endpoint.
                Assert.True(e.Ins[0].Mute);
                Assert.Equal("", e.Outs[0].DeviceId);
                Assert.Equal(5, Rig.Get<int>(f, "page"));
                Assert.False(Rig.Panels(f)[10].Visible);
                Assert.True(Rig.Until(() => e.InStatus(3) == "LIVE"));
            } finally { Rig.Close(f); }
        }

        [Fact]
        public void ALayoutSavedOnTheOldDefaultsMovesToTheNewOnes() {
            string dir = Rig.Card();
            MixerForm f = Rig.Form(false);
            // The file gives every panel its OldN rectangle, with the last field 1, written in the
            // invariant culture so decimals use a dot.
            List<string> lines = new List<string> { "in1.type=0" };
            foreach (Panel p in Rig.Panels(f))
                lines.Add("layout.r" + p.Id + "=" + string.Join(",", new[] { p.OldN.X, p.OldN.Y, p.OldN.Width, p.OldN.Height }
                    .Select(v => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture))) + ",1");
            // The last panel's flag becomes 0, which the check below expects to hide panel 10.
            lines[lines.Count - 1] = lines[lines.Count - 1].Replace(",1", ",0");
            Directory.CreateDirectory(Path.Combine(dir, "config", "TelviRia"));
            File.WriteAllLines(Path.Combine(dir, "config", "TelviRia", "telviria.cfg"), lines);
            f = Rig.Form(true);
            try {
                // Rectangles equal to the old defaults are replaced by DefaultN, while the
                // visibility flag is kept.
                Assert.All(Rig.Panels(f), p => Assert.Equal(p.DefaultN, p.N));
                Assert.False(Rig.Panels(f)[10].Visible);
            } finally { Rig.Close(f); }
        }

        [Fact]
        public void DemoPictureOfTheEqPageIsWrittenAndNothingIsSaved() {
            string dir = Rig.NewDir();
            string png = Path.Combine(dir, "eq.png");
            // Main is private to Program, so it is found and invoked by reflection with
            // command-line arguments.
            MethodInfo main = typeof(MixerForm).Assembly.GetType("TelviRia.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            // --demo 3 with --snapshot writes page 3 of the display to the PNG at 1400×930, the
            // same size Rig.Paint renders.
            main.Invoke(null, new object[] { new[] { "--demo", "3", "--snapshot", png } });
            using (Bitmap b = new Bitmap(png)) {
                Assert.Equal(new Size(1400, 930), b.Size);
                // Two distant pixels must differ, so the picture cannot be one flat fill.
                Assert.NotEqual(b.GetPixel(10, 10), b.GetPixel(700, 200));
            }
            // With --custom, the two numbers after the path set the snapshot size, here 700×465.
            main.Invoke(null, new object[] { new[] { "--demo", "8", "--custom", "--snapshot", png, "700", "465" } });
            using (Bitmap b = new Bitmap(png)) Assert.Equal(new Size(700, 465), b.Size);
            // No config folder exists afterwards, so the demo runs saved no settings.
            Assert.False(Directory.Exists(Path.Combine(dir, "config")));
        }

        [Fact]
        public void HardwarePanelButtonsLightAndKnobsTurn() {
            Rig.Card();
            MixerForm f = Rig.Form(false);
            // FX 1 is a button that toggles On with each click.
            Ctl fx1 = Rig.Ctl(f, c => c.Label == "FX 1");
            Rig.Click(f, Rig.At(f, fx1));
            Assert.True(fx1.On);
            Rig.Click(f, Rig.At(f, fx1));
            Assert.False(fx1.On);
            // The big knob on panel 4: dragging it 20 px up must raise Val above 0.5, and two
            // notches down must bring it below 0.6.
            Ctl level = Rig.Ctl(f, c => c.Pid == 4 && c.Big);
            PointF k = Rig.At(f, level);
            Rig.Drag(f, k, new PointF(k.X, k.Y - 20));
            Assert.True(level.Val > 0.5f);
            Rig.Wheel(f, k, -2);
            Assert.True(level.Val < 0.6f);
        }
    }
}
