/*
 * Supplies the helpers every test uses. NewDir and Card create a temporary folder of endpoint
 * lines and point TELVIRIA_AUDIO_DIR and XDG_CONFIG_HOME at it, Sine writes input WAVs, and
 * PlayedPeak reads back what a playback endpoint wrote. The mixer is driven through its protected
 * mouse handlers and private fields by reflection. Click points come from control and parameter
 * rectangles, which Paint lays out by rendering a 1400×930 snapshot. The folder is chosen through
 * process-wide environment variables, so test parallelization is turned off for the whole
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TelviRia.Tests {
    // Test helpers: a folder of stand-in endpoints, WAV files, and the mixer window driven
    // through its own mouse handlers.
    static class Rig {
        /// <summary>
        /// Binding flags broad enough to reach private and static members of the form.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // Folders left by an earlier run go first.
        static Rig() { foreach (string d in Directory.GetDirectories(Path.GetTempPath(), "telviria-test-*")) try { Directory.Delete(d, true); } catch (IOException) { } }

        // A new endpoint folder (TELVIRIA_AUDIO_DIR) and settings folder (XDG_CONFIG_HOME).
        public static string NewDir(params string[] endpoints) {
            // A GUID keeps each folder apart, and the telviria-test- prefix is what the static
            // constructor removes on the next run.
            string dir = Path.Combine(Path.GetTempPath(), "telviria-test-" + Guid.NewGuid().ToString("N"));
            // apps holds the WAVs of application sources and the copied programs that play them.
            Directory.CreateDirectory(Path.Combine(dir, "apps"));
            File.WriteAllLines(Path.Combine(dir, "endpoints.txt"), endpoints);
            // Both variables are process-wide, so a form has to be built after NewDir to use this
            // folder.
            Environment.SetEnvironmentVariable("TELVIRIA_AUDIO_DIR", dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            return dir;
        }

        public const string Mic = "Mic (Test Card)", Speakers = "Speakers (Test Card)", Phones = "Headphones (Test Card)";
        public const string Cable = "CABLE Input (VB-Audio Virtual Cable)", Cable16 = "CABLE In 16ch (VB-Audio Virtual Cable)", CableOut = "CABLE Output (VB-Audio Virtual Cable)";
        /// <summary>
        /// The * marks the default of each direction: the mic for recording and the speakers for
        /// playback.
        /// </summary>
        public static string Card() { return NewDir("recording *" + Mic, "playback *" + Speakers, "playback " + Phones); }

        // 48 kHz stereo float32 sine.
        public static void Sine(string path, double hz, float amp, double secs = 0.5) {
            // 0.5 s at 48 kHz is 24000 frames, interleaved into 48000 floats with both channels
            // equal.
            int n = (int)(48000 * secs);
            float[] st = new float[n * 2];
            for (int i = 0; i < n; i++) st[i * 2] = st[i * 2 + 1] = (float)(amp * Math.Sin(2 * Math.PI * hz * i / 48000));
            StubAudio.WriteWav(path, st, n);
        }

        // Peak of the last 0.3 s that the playback endpoint played (played/NAME.wav).
        public static float PlayedPeak(string dir, string endpoint) {
            byte[] b;
            // A missing file gives -1, which neither equals the exact 0 of silence nor comes near
            // any wanted peak.
            try { b = File.ReadAllBytes(Path.Combine(dir, "played", endpoint + ".wav")); } catch (IOException) { return -1; }
            float pk = 0;
            // Skips the 44-byte header, or starts 0.3 s from the end: 48000 frames × 8 bytes ×
            // 3/10 = 115200 bytes; each 4 bytes are read as one float sample.
            for (int o = Math.Max(44, b.Length - 48000 * 8 * 3 / 10); o + 4 <= b.Length; o += 4) pk = Math.Max(pk, Math.Abs(BitConverter.ToSingle(b, o)));
            return pk;
        }

        public static bool Until(Func<bool> ok, int ms = 6000) {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 20 ms and returns false after ms milliseconds, six seconds by default.
            while (!ok()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(20); }
            return true;
        }

        // A running process with the given name (a copy of sleep), for application sources.
        public static Process App(string dir, string name) {
            string exe = Path.Combine(dir, name);
            // A copy of sleep under the wanted name gives a process with that name, and the
            // argument 60 keeps it alive for a minute.
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return Process.Start(exe, "60");
        }

        public static T Get<T>(object o, string name) {
            // Fields are tried first, then properties, so one helper reads either kind by name.
            FieldInfo f = o.GetType().GetField(name, Any);
            if (f != null) return (T)f.GetValue(o);
            return (T)o.GetType().GetProperty(name, Any).GetValue(o, null);
        }
        public static void Set(object o, string name, object v) { o.GetType().GetField(name, Any).SetValue(o, v); }
        public static object Call(object o, string name, params object[] a) {
            // The first method with that name and the same number of arguments is invoked, so
            // overloads are told apart only by their count.
            foreach (MethodInfo m in o.GetType().GetMethods(Any))
                if (m.Name == name && m.GetParameters().Length == a.Length) return m.Invoke(o, a);
            throw new MissingMethodException(name);
        }

        // The mixer laid out at scale 1 (canvas = client pixels), painted once so list rows have
        // their rectangles.
        public static MixerForm Form(bool live) {
            MixerForm f = new MixerForm(live);
            Paint(f);
            return f;
        }
        /// <summary>
        /// Rendering a throwaway 1400×930 snapshot runs layout and paint, which fills rectangles
        /// such as list rows, dps and buttons.
        /// </summary>
        public static void Paint(MixerForm f) { f.Snapshot(1400, 930).Dispose(); }

        /// <summary>
        /// Goes through the form's close handling as a user close, the path that saves settings on
        /// close.
        /// </summary>
        public static void Close(MixerForm f) { Call(f, "OnFormClosing", new FormClosingEventArgs(CloseReason.UserClosing, false)); }
        public static Engine Eng(MixerForm f) { return Get<Engine>(f, "eng"); }
        public static List<Panel> Panels(MixerForm f) { return Get<List<Panel>>(f, "panels"); }

        static void Mouse(MixerForm f, string what, PointF p, int clicks, int delta = 0) {
            // Always the left button, with coordinates rounded to whole pixels because
            // MouseEventArgs takes ints.
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, clicks, (int)Math.Round(p.X), (int)Math.Round(p.Y), delta);
            Call(f, what, e);
        }
        /// <summary>
        /// Down and up carry the same click count, so a count of 2 acts as a double-click.
        /// </summary>
        public static void Click(MixerForm f, PointF p, int clicks = 1) { Mouse(f, "OnMouseDown", p, clicks); Mouse(f, "OnMouseUp", p, clicks); }
        public static void Drag(MixerForm f, PointF from, PointF to) {
            // A drag is one move straight to the target, with no steps in between.
            Mouse(f, "OnMouseDown", from, 1); Mouse(f, "OnMouseMove", to, 0); Mouse(f, "OnMouseUp", to, 0);
        }
        /// <summary>
        /// 120 delta per notch, the standard wheel unit.
        /// </summary>
        public static void Wheel(MixerForm f, PointF p, int notches) { Mouse(f, "OnMouseWheel", p, 0, notches * 120); }

        static PointF Mid(RectangleF r) { return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); }
        // Centre of a rect local to panel pid, in canvas coordinates.
        public static PointF At(MixerForm f, int pid, RectangleF local) { return Mid(Panels(f)[pid].ToCanvas(local)); }
        public static PointF At(MixerForm f, Ctl c) { return At(f, c.Pid, c.R); }

        public static Ctl Ctl(MixerForm f, Predicate<Ctl> which) { return Get<List<Ctl>>(f, "ctls").Find(which); }
        // A parameter of the open page of the main display, by label.
        public static DParam Param(MixerForm f, string label) { Paint(f); return Get<List<DParam>>(f, "dps").Find(d => d.Label == label); }
        /// <summary>
        /// Clicks the centre of the parameter's rectangle on panel 2, the main display.
        /// </summary>
        public static void ClickParam(MixerForm f, string label, int clicks = 1) { Click(f, At(f, 2, Param(f, label).R), clicks); }
        public static List<DParam> Params(MixerForm f) { Paint(f); return Get<List<DParam>>(f, "dps"); }
        // Clicks a slider's track at t (0 = left end, 1 = right end).
        public static void Slide(MixerForm f, DParam d, float t) {
            // The track runs from after the label to before the value text and a 6 px margin. For
            // example, with R.X 100, LabelW 60, Right 400 and ValueW 50 the track spans 160 to
            // 344, so t = 0.5 clicks at 252.
            float x0 = d.R.X + d.LabelW, x1 = d.R.Right - d.ValueW - 6;
            Click(f, At(f, 2, new RectangleF(x0 + t * (x1 - x0), d.R.Y, 0, d.R.Height)));
        }
        public static PointF AtPoint(MixerForm f, int pid, PointF local) { return At(f, pid, new RectangleF(local, SizeF.Empty)); }

        // Peak of the second half of a 0.2 s sine of amplitude 0.1 after the channel's processing.
        public static float Tone(ChanProc p, ChanDsp d, double hz, bool output) {
            // 9600 stereo frames, 0.2 s at 48 kHz, with left and right equal.
            int n = 9600 * 2;
            float[] b = new float[n];
            for (int i = 0; i < n; i += 2) b[i] = b[i + 1] = (float)(0.1 * Math.Sin(2 * Math.PI * hz * (i / 2) / 48000));
            p.Process(d, b, n, output);
            float pk = 0;
            // Only the second half is measured, so that the filters' settling at the start is left
            // out.
            for (int i = n / 2; i < n; i++) pk = Math.Max(pk, Math.Abs(b[i]));
            return pk;
        }
        // A row of the SUMBER list, by its text.
        public static void Choose(MixerForm f, string text) {
            Paint(f);
            // Header rows are skipped, and the scroll is set back to 0 before ChooseItem is called
            // directly on the row.
            ListItem it = Get<List<ListItem>>(f, "items").Find(i => i.Text == text && !i.Header);
            Set(f, "listScroll", 0f);
            Call(f, "ChooseItem", it);
        }
        /// <summary>
        /// The page buttons are the controls on panel 2 whose Idx equals the page number.
        /// </summary>
        public static void Page(MixerForm f, int page) { Click(f, At(f, Ctl(f, c => c.Pid == 2 && c.Idx == page))); }
        /// <summary>
        /// Clicking a channel's LCD selects it; inputs are 0 to 7 and outputs 8 and 9 in this
        /// numbering.
        /// </summary>
        public static void Select(MixerForm f, int ch) { Click(f, At(f, Ctl(f, c => c.Kind == TelviRia.Ctl.LCD && c.Ch == ch))); }
    }
}
