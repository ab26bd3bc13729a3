/*
 * Drives the audio engine end to end against endpoints listed in a temporary folder. Each test
 * writes endpoints.txt and WAV files through Rig, then builds either a MixerForm with its Engine
 * or a bare Engine. It changes sources, outputs and routes, then checks InStatus, OutStatus and
 * the peak of what a playback endpoint wrote under played/. Status and playback change on the
 * engine's own schedule, so most of these checks poll through Rig.Until. Each test releases its
 * engine in finally, through Rig.Close for a form or Engine.Shutdown for a bare engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TelviRia.Tests {
    // The jobs that move sound, on the stand-in endpoints of a folder each test writes.
    public class AudioJobTests {
        /// <summary>
        /// Tolerance for peaks read back from played audio: a wanted 0.5 passes for any value
        /// strictly between 0.47 and 0.53.
        /// </summary>
        static bool Near(float v, float want) { return Math.Abs(v - want) < 0.03f; }

        [Fact]
        public void FirstStartOpensTheDefaultMicMutedAndTheDefaultOutputAndTicksMeters() {
            string dir = Rig.Card();
            // The mic endpoint's input is the WAV named after it, here a 440 Hz sine peaking at
            // 0.5.
            Rig.Sine(Path.Combine(dir, Rig.Mic + ".wav"), 440, 0.5f);
            MixerForm f = Rig.Form(true);
            Engine e = Rig.Eng(f);
            try {
                // The first start resolves IN 1 and OUT 1 to the endpoints marked with * in
                // endpoints.txt, which is why the default names are expected below.
                Assert.True(Rig.Until(() => e.InStatus(0) == "LIVE" && e.OutStatus(0) == "LIVE"));
                Assert.Equal(Rig.Mic, e.Ins[0].Resolved);
                Assert.Equal(Rig.Speakers, e.Outs[0].Resolved);
                Assert.True(e.Ins[0].Mute);
                // renDevs holds both playback lines of the card, speakers and headphones, hence a
                // count of 2.
                Assert.Equal(2, Rig.Get<List<DevInfo>>(f, "renDevs").Count);
                // IN 1 starts muted, so the speakers record pure silence and the peak must be
                // exactly 0, not merely near it.
                Assert.True(Rig.Until(() => Rig.PlayedPeak(dir, Rig.Speakers) == 0f));
                // Clicking channel 0's mute unmutes it, and the sine's full 0.5 is then expected
                // on the speakers, so the default fader and OUT 1 pass the level through
                // unchanged.
                Rig.Click(f, Rig.At(f, Rig.Ctl(f, c => c.Kind == Ctl.MUTE && c.Ch == 0)));
                Assert.True(Rig.Until(() => Near(Rig.PlayedPeak(dir, Rig.Speakers), 0.5f)));
                // OnTick is called directly instead of waiting for the form's timer, so the meter
                // array lv is refreshed from the engine now and entry 0 should read above 0.4.
                Rig.Call(f, "OnTick", null, EventArgs.Empty);
                Assert.True(Rig.Get<float[]>(f, "lv")[0] > 0.4f);
            } finally { Rig.Close(f); }
        }

        [Fact]
        public void SumberListPicksAMicAndShowsItsDeviceAndLatency() {
            Rig.Card();
            MixerForm f = Rig.Form(true);
            Engine e = Rig.Eng(f);
            try {
                // Selecting channel 2's LCD makes the SUMBER list act on Ins[2]; Choose then takes
                // the mic row.
                Rig.Select(f, 2);
                Rig.Choose(f, Rig.Mic);
                Assert.Equal(SrcType.Mic, e.Ins[2].Src.Type);
                Assert.True(Rig.Until(() => e.InStatus(2) == "LIVE" && e.OutStatus(0) == "LIVE"));
                Assert.Equal(Rig.Mic, e.Ins[2].Resolved);
                // LatencyText is polled because the DELAY figure is checked only once IN 3 and OUT
                // 1 are live.
                Assert.True(Rig.Until(() => ((string)Rig.Call(f, "LatencyText")).StartsWith("DELAY ")));
                // The empty-source row switches the input off at once, so OFF is checked without
                // waiting.
                Rig.Choose(f, "— Kosong (tanpa sumber) —");
                Assert.Equal("OFF", e.InStatus(2));
            } finally { Rig.Close(f); }
        }

        [Fact]
        public void AnApplicationSourceWaitsWhileClosedAndNoticesItClosing() {
            string dir = Rig.Card();
            // The sound of an application named musikku is the file apps/musikku.wav.
            Rig.Sine(Path.Combine(dir, "apps", "musikku.wav"), 300, 0.4f);
            Engine e = new Engine();
            // An empty device id and name make OUT 1 follow the default playback endpoint, which
            // is what the later peak check on the speakers relies on.
            e.SetOutput(0, "", "");
            try {
                e.SetSource(0, new SourceSpec(SrcType.App, "musikku", "Musikku"));
                // With no process of that name running, the source waits instead of failing.
                Assert.True(Rig.Until(() => e.InStatus(0) == "WAIT"));
                Process app = Rig.App(dir, "musikku");
                Assert.True(Rig.Until(() => e.InStatus(0) == "LIVE"));
                // Resolved names the process by PID, so the test matches the id of the copy it
                // started.
                Assert.Contains("PID " + app.Id, e.Ins[0].Resolved);
                Assert.True(Rig.Until(() => Near(Rig.PlayedPeak(dir, Rig.Speakers), 0.4f)));
                app.Kill();
                // Killing the process sends the source back to WAIT with an error text containing
                // ditutup, rather than to ERROR.
                Assert.True(Rig.Until(() => e.InStatus(0) == "WAIT" && e.InError(0).Contains("ditutup")));
            } finally { e.Shutdown(); }
        }

        [Fact]
        public void LoopbackAndAllSystemSoundCaptureWhatIsPlayed() {
            string dir = Rig.Card();
            Rig.Sine(Path.Combine(dir, "apps", "pemutar.wav"), 500, 0.3f);
            Process app = Rig.App(dir, "pemutar");
            Engine e = new Engine();
            try {
                e.SetOutput(0, "", "");
                e.SetOutput(1, "{0.0.0.00000000}.{" + Rig.Phones + "}", Rig.Phones);
                // IN 1: all sound but TelviRia (the app) -> OUT 1 only; IN 2: loopback of OUT 1's speakers -> OUT 2 only.
                e.SetSource(0, new SourceSpec(SrcType.SystemAll, "", "Semua Suara Sistem"));
                // IN 1's route to OUT 2 is switched off, so the headphones can only receive the
                // 0.3 sine through IN 2's loopback.
                e.SetRoute(0, 1, false);
                e.SetSource(1, new SourceSpec(SrcType.Loopback, "", "Speaker Default Windows"));
                Assert.True(Rig.Until(() => Near(Rig.PlayedPeak(dir, Rig.Speakers), 0.3f)));
                Assert.True(Rig.Until(() => Near(Rig.PlayedPeak(dir, Rig.Phones), 0.3f)));
                // Blocked reports that IN 2, a loopback of the speakers that OUT 1 plays to, is
                // kept from OUT 1, so the captured sound is not fed back into the output it came
                // from.
                Assert.True(e.Blocked(e.Ins[1], e.Outs[0]));
            } finally { e.Shutdown(); app.Kill(); }
        }

        [Fact]
        public void InputsMixIntoTheOutputThroughFaderAndMute() {
            string dir = Rig.Card();
            Rig.Sine(Path.Combine(dir, Rig.Mic + ".wav"), 440, 0.5f);
            MixerForm f = Rig.Form(true);
            Engine e = Rig.Eng(f);
            try {
                Rig.Click(f, Rig.At(f, Rig.Ctl(f, c => c.Kind == Ctl.MUTE && c.Ch == 0)));
                // Each wheel notch moves the fader by 0.02, so five notches down take it from 0.75
                // to 0.65, the position that want is computed for.
                Rig.Wheel(f, Rig.At(f, Rig.Ctl(f, c => c.Kind == Ctl.FADER && c.Ch == 0)), -5);
                float want = 0.5f * Engine.FaderGain(0.65f);
                Assert.True(Rig.Until(() => Near(Rig.PlayedPeak(dir, Rig.Speakers), want)));
                // Channel 8 is OUT 1 in the channel numbering, so its mute silences the speakers
                // exactly.
                Rig.Click(f, Rig.At(f, Rig.Ctl(f, c => c.Kind == Ctl.MUTE && c.Ch == 8)));
                Assert.True(Rig.Until(() => Rig.PlayedPeak(dir, Rig.Speakers) == 0f));
            } finally { Rig.Close(f); }
        }

        [Fact]
        public void OutputListPicksASpeakerOrNone() {
            Rig.Card();
            MixerForm f = Rig.Form(true);
            Engine e = Rig.Eng(f);
            try {
                // Channel 9 is OUT 2, so the list now offers playback endpoints for Outs[1].
                Rig.Select(f, 9);
                Rig.Choose(f, Rig.Phones);
                Assert.True(Rig.Until(() => e.OutStatus(1) == "LIVE" && e.Outs[1].Resolved == Rig.Phones));
                // A plain speaker is opened with Exclusive off.
                Assert.False(e.Outs[1].Exclusive);
                Rig.Choose(f, "— Tidak ada (mati) —");
                Assert.Equal("OFF", e.OutStatus(1));
                // The none row clears DeviceId to null, which is distinct from the empty string
                // that means the default playback endpoint.
                Assert.Null(e.Outs[1].DeviceId);
            } finally { Rig.Close(f); }
        }

        [Fact]
        public void AVirtualMicOutputOpensExclusiveAndHanyaTelviriaHoldsItsSiblingUntilSwitchedOff() {
            // The mic and speakers are the defaults, and the cable endpoints are added beside
            // them; only the cable lines take part in the exclusive checks below.
            Rig.NewDir("recording *" + Rig.Mic, "recording " + Rig.CableOut, "playback *" + Rig.Speakers,
                "playback " + Rig.Cable, "playback " + Rig.Cable16);
            MixerForm f = Rig.Form(true);
            Engine e = Rig.Eng(f);
            try {
                // While OUT 1 plays to the cable, OUT 2 falls back to shared mode, and takes the cable
                // exclusive once OUT 1 has moved off it.
                e.SetOutput(0, "{0.0.0.00000000}.{" + Rig.Cable + "}", Rig.Cable);
                Assert.True(Rig.Until(() => e.OutStatus(0) == "LIVE"));
                Rig.Select(f, 9);
                Rig.Choose(f, Rig.Cable);
                // Choosing a cable output turns Exclusive on by itself, and ExclusiveActive then
                // tells whether exclusive mode was granted.
                Assert.True(e.Outs[1].Exclusive);
                // ExclusiveNote must hold an explanation while OUT 2 runs shared because OUT 1 is
                // playing to the cable.
                Assert.True(Rig.Until(() => e.OutStatus(1) == "LIVE" && !e.Outs[1].ExclusiveActive && e.Outs[1].ExclusiveNote != ""));
                e.SetOutput(0, "{0.0.0.00000000}.{" + Rig.Speakers + "}", Rig.Speakers);
                Assert.True(Rig.Until(() => e.OutStatus(1) == "LIVE" && e.Outs[1].ExclusiveActive && e.Outs[1].Resolved == Rig.Cable));
                // Looping back Cable16 on IN 3 must fail with dipakai while OUT 2 holds the cable
                // exclusively.
                e.SetSource(2, new SourceSpec(SrcType.Loopback, "{0.0.0.00000000}.{" + Rig.Cable16 + "}", Rig.Cable16));
                Assert.True(Rig.Until(() => e.InStatus(2) == "ERROR" && e.InError(2).Contains("dipakai")));
                // Paint first so that btnWinName and btnExcl on panel 2 have their rectangles
                // before they are read.
                Rig.Paint(f);
                Rig.Click(f, Rig.At(f, 2, Rig.Get<System.Drawing.RectangleF>(f, "btnWinName")));
                // The toast names the recording side of the cable, CableOut.
                Assert.Contains(Rig.CableOut, Rig.Get<string>(f, "toast"));
                // Turning exclusive off on the selected OUT 2 releases the cable, after which IN
                // 3's loopback can open.
                Rig.Click(f, Rig.At(f, 2, Rig.Get<System.Drawing.RectangleF>(f, "btnExcl")));
                Assert.False(e.Outs[1].Exclusive);
                Assert.True(Rig.Until(() => e.OutStatus(1) == "LIVE" && !e.Outs[1].ExclusiveActive));
                Assert.True(Rig.Until(() => e.InStatus(2) == "LIVE"));
            } finally { Rig.Close(f); }
        }

        [Fact]
        public void AVirtualCableAsDefaultPlaybackIsWarnedAndWithoutOneTheInstallRowShows() {
            // Here the cable is the only playback endpoint and also the default, which the form
            // flags in leakDevice.
            Rig.NewDir("recording *" + Rig.CableOut, "playback *" + Rig.Cable);
            MixerForm f = Rig.Form(true);
            try {
                Assert.Equal(Rig.Cable, Rig.Get<string>(f, "leakDevice"));
                System.Drawing.RectangleF fix = Rig.Get<System.Drawing.RectangleF>(f, "btnFixDefault");
                // A click 5 px inside btnFixDefault shows a toast naming the system setting to
                // change.
                Rig.Click(f, new System.Drawing.PointF(fix.X + 5, fix.Y + 5));
                Assert.Contains("Set as Default Device", Rig.Get<string>(f, "toast"));
            } finally { Rig.Close(f); }
            // A second folder with no cable at all: leakDevice stays empty and the output list
            // offers a cable row with an action attached.
            Rig.Card();
            f = Rig.Form(false);
            Rig.Select(f, 8);
            Assert.Equal("", Rig.Get<string>(f, "leakDevice"));
            Assert.Contains(Rig.Get<List<ListItem>>(f, "items"), i => i.Text.Contains("VB-CABLE") && i.Act != null);
        }

        [Fact]
        public void RefreshListsAnEndpointAddedSinceStart() {
            string dir = Rig.Card();
            MixerForm f = Rig.Form(false);
            // The endpoint is appended after the form has read endpoints.txt, so it must stay
            // unlisted until btnRefresh reads the file again.
            File.AppendAllText(Path.Combine(dir, "endpoints.txt"), "recording USB Mic (Headset)\n");
            Assert.DoesNotContain(Rig.Get<List<ListItem>>(f, "items"), i => i.Text == "USB Mic (Headset)");
            Rig.Click(f, Rig.At(f, 2, Rig.Get<System.Drawing.RectangleF>(f, "btnRefresh")));
            Assert.Contains(Rig.Get<List<ListItem>>(f, "items"), i => i.Text == "USB Mic (Headset)");
        }
    }
}
