// STAND-IN, not Windows: audio endpoints on plain files, so CA, AppScan and the workers run
// unchanged on machines without Windows' audio stack (see README).
//
// The folder in TELVIRIA_AUDIO_DIR holds:
//   endpoints.txt        one endpoint a line: "playback NAME" or "recording NAME"; a '*' before
//                        NAME makes it that flow's default. The adapter is the text in NAME's
//                        last parentheses.
//   NAME.wav             what recording endpoint NAME hears, played in a loop.
//   apps/PROC.wav        the sound of every running process named PROC (one playing audio
//                        session each, on the default playback endpoint).
//   played/NAME.wav      written: the latest seconds played to playback endpoint NAME.
// Time runs on the wall clock at 48 kHz; every started stream's event fires about every 10 ms.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TelviRia {
    static class StubAudio {
        public const int Rate = 48000, Period = 480;           // 10 ms
        public const long PeriodHns = 100000;
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly Dictionary<string, StubEndpoint> known = new Dictionary<string, StubEndpoint>();
        static readonly Dictionary<string, KeyValuePair<DateTime, float[]>> wavs = new Dictionary<string, KeyValuePair<DateTime, float[]>>();
        static readonly List<StubClient> ticking = new List<StubClient>();
        static Thread ticker;

        public static long Now { get { return (long)(clock.ElapsedTicks * (double)Rate / Stopwatch.Frequency); } }
        public static string Dir { get { return Environment.GetEnvironmentVariable("TELVIRIA_AUDIO_DIR") ?? ""; } }

        // The endpoints of one flow as endpoints.txt lists them now; an endpoint keeps its object
        // (and so its holds and what it played) for as long as the folder names it.
        public static List<StubEndpoint> Endpoints(EDataFlow flow, out StubEndpoint def) {
            List<StubEndpoint> list = new List<StubEndpoint>();
            def = null;
            string dir = Dir, file = Path.Combine(dir, "endpoints.txt");
            if (dir.Length == 0 || !File.Exists(file)) return list;
            foreach (string raw in File.ReadAllLines(file)) {
                string ln = raw.Trim();
                int sp = ln.IndexOf(' ');
                if (ln.StartsWith("#") || sp < 0) continue;
                string kind = ln.Substring(0, sp), name = ln.Substring(sp + 1).Trim();
                if (kind != (flow == EDataFlow.Render ? "playback" : "recording")) continue;
                bool isDef = name.StartsWith("*");
                if (isDef) name = name.Substring(1).Trim();
                StubEndpoint e;
                lock (known) {
                    string key = dir + "|" + kind + "|" + name;
                    if (!known.TryGetValue(key, out e)) known[key] = e = new StubEndpoint(dir, flow, name);
                }
                list.Add(e);
                if (isDef) def = e;
            }
            return list;
        }

        // Running processes that have a sound in apps/: process name -> their pids.
        public static Dictionary<string, List<int>> RunningApps() {
            Dictionary<string, List<int>> apps = new Dictionary<string, List<int>>();
            string dir = Path.Combine(Dir, "apps");
            if (Dir.Length == 0 || !Directory.Exists(dir)) return apps;
            foreach (string f in Directory.GetFiles(dir, "*.wav")) {
                string name = Path.GetFileNameWithoutExtension(f);
                List<int> pids = new List<int>();
                foreach (Process p in Process.GetProcessesByName(name)) { pids.Add(p.Id); p.Dispose(); }
                if (pids.Count > 0) apps[name] = pids;
            }
            return apps;
        }

        // ---------------- WAV ----------------

        // Interleaved stereo float at 48 kHz (PCM 16/24/32 or float 32, any channel count and
        // rate), null when the file is missing or unreadable. Cached until the file changes.
        public static float[] Wav(string path) {
            if (!File.Exists(path)) return null;
            DateTime t = File.GetLastWriteTimeUtc(path);
            lock (wavs) {
                KeyValuePair<DateTime, float[]> c;
                if (wavs.TryGetValue(path, out c) && c.Key == t) return c.Value;
                float[] d = null;
                try { d = ReadWav(File.ReadAllBytes(path)); } catch (Exception) { }
                wavs[path] = new KeyValuePair<DateTime, float[]>(t, d);
                return d;
            }
        }

        static float[] ReadWav(byte[] b) {
            int ch = 0, rate = 0, bits = 0, tag = 0, pos = 12;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            while (pos + 8 <= b.Length) {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int len = Math.Min(BitConverter.ToInt32(b, pos + 4), b.Length - pos - 8);
                int p = pos + 8;
                if (id == "fmt ") {
                    tag = BitConverter.ToUInt16(b, p); ch = BitConverter.ToUInt16(b, p + 2);
                    rate = BitConverter.ToInt32(b, p + 4); bits = BitConverter.ToUInt16(b, p + 14);
                    if (tag == 0xFFFE && len >= 26) tag = BitConverter.ToUInt16(b, p + 24);
                } else if (id == "data" && ch > 0 && rate > 0 && (tag == 1 || (tag == 3 && bits == 32))) {
                    int bps = bits / 8, n = len / (bps * ch);
                    float[] src = new float[n * 2];
                    for (int f = 0; f < n; f++)
                        for (int c = 0; c < 2; c++) {
                            int o = p + (f * ch + Math.Min(c, ch - 1)) * bps;
                            float v;
                            if (tag == 3) v = BitConverter.ToSingle(b, o);
                            else if (bits == 16) v = BitConverter.ToInt16(b, o) / 32768f;
                            else if (bits == 24) v = ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
                            else if (bits == 32) v = BitConverter.ToInt32(b, o) / 2147483648f;
                            else v = (b[o] - 128) / 128f;
                            src[f * 2 + c] = v;
                        }
                    if (rate == Rate || n < 2) return src;
                    int m = (int)((long)n * Rate / rate);           // linear resampling to 48 kHz
                    float[] dst = new float[m * 2];
                    for (int f = 0; f < m; f++) {
                        double x = (double)f * rate / Rate; int i0 = Math.Min((int)x, n - 2); float fr = (float)(x - i0);
                        for (int c = 0; c < 2; c++) dst[f * 2 + c] = src[i0 * 2 + c] + (src[i0 * 2 + 2 + c] - src[i0 * 2 + c]) * fr;
                    }
                    return dst;
                }
                pos = p + len + (len & 1);
            }
            return null;
        }

        // 48 kHz stereo float32.
        public static void WriteWav(string path, float[] st, int frames) {
            using (BinaryWriter w = new BinaryWriter(File.Create(path))) {
                int bytes = frames * 8;
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + bytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)3); w.Write((short)2); w.Write(Rate); w.Write(Rate * 8); w.Write((short)8); w.Write((short)32);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(bytes);
                byte[] data = new byte[bytes];
                Buffer.BlockCopy(st, 0, data, 0, bytes);
                w.Write(data);
            }
        }

        // ---------------- clock: stream events every 10 ms ----------------
        public static void Tick(StubClient c, bool on) {
            lock (ticking) {
                if (!on) { ticking.Remove(c); return; }
                if (!ticking.Contains(c)) ticking.Add(c);
                if (ticker == null) { ticker = new Thread(TickLoop) { IsBackground = true, Name = "StubAudio clock" }; ticker.Start(); }
            }
        }

        static void TickLoop() {
            long next = Now;
            while (true) {
                // Fired on an absolute 10 ms grid, so the event rate stays at 100 per second.
                next += Period;
                long wait = (next - Now) * 1000 / Rate;
                if (wait > 0) Thread.Sleep((int)wait);
                else if (wait < -100) next = Now;
                StubClient[] cs;
                lock (ticking) cs = ticking.ToArray();
                foreach (StubClient c in cs) c.Signal();
            }
        }
    }

    // One endpoint of the folder: IMMDevice with its property store, its holds, and for a
    // playback endpoint the last seconds played to it.
    class StubEndpoint : IMMDevice, IPropertyStore {
        const int Hist = 5 * StubAudio.Rate;
        public readonly string Id, Name, Adapter, Dir;
        public readonly EDataFlow Flow;
        readonly List<StubClient> users = new List<StubClient>();
        StubClient exclusive;
        readonly object fileLock = new object();
        float[] hist; long[] stamp;
        long first = -1, end = -1, flushedAt;
        int flushing;

        public StubEndpoint(string dir, EDataFlow flow, string name) {
            Dir = dir; Flow = flow; Name = name;
            Id = (flow == EDataFlow.Render ? "{0.0.0.00000000}.{" : "{0.0.1.00000000}.{") + name + "}";
            int a = name.LastIndexOf('('), b = name.LastIndexOf(')');
            Adapter = a >= 0 && b > a ? name.Substring(a + 1, b - a - 1) : "";
        }

        // Holds, from Initialize or Start to Stop: an exclusive stream refuses every other one, and
        // waits for none to be held.
        public int Join(StubClient c, bool excl) {
            lock (users) {
                if (users.Contains(c)) return 0;
                if (exclusive != null || (excl && users.Count > 0)) return CA.AUDCLNT_E_DEVICE_IN_USE;
                users.Add(c);
                if (excl) exclusive = c;
                return 0;
            }
        }
        public void Leave(StubClient c) { lock (users) { users.Remove(c); if (exclusive == c) exclusive = null; } }

        public float[] Recording() { return StubAudio.Wav(Path.Combine(Dir, Name + ".wav")); }

        // Adds frames (stereo) played from absolute frame pos on; streams on one endpoint mix.
        public void Play(long pos, float[] st, int frames) {
            lock (this) {
                if (hist == null) { hist = new float[Hist * 2]; stamp = new long[Hist]; for (int i = 0; i < Hist; i++) stamp[i] = -1; }
                for (int f = 0; f < frames; f++) {
                    long at = pos + f; int i = (int)(at % Hist);
                    if (stamp[i] != at) { stamp[i] = at; hist[i * 2] = 0; hist[i * 2 + 1] = 0; }
                    hist[i * 2] += st[f * 2]; hist[i * 2 + 1] += st[f * 2 + 1];
                }
                if (first < 0) first = pos;
                end = Math.Max(end, pos + frames);
            }
            if (StubAudio.Now - flushedAt > StubAudio.Rate / 2 && Interlocked.Exchange(ref flushing, 1) == 0) {
                flushedAt = StubAudio.Now;
                ThreadPool.QueueUserWorkItem(_ => { try { Flush(); } finally { flushing = 0; } });
            }
        }

        // What was played from absolute frame pos on, silence where nothing was.
        public void Heard(long pos, float[] st, int frames) {
            lock (this) {
                for (int f = 0; f < frames; f++) {
                    long at = pos + f; int i = (int)(at % Hist);
                    bool has = hist != null && stamp[i] == at;
                    st[f * 2] = has ? hist[i * 2] : 0; st[f * 2 + 1] = has ? hist[i * 2 + 1] : 0;
                }
            }
        }

        // played/NAME.wav = the latest seconds (at most 5) up to the last frame played.
        public void Flush() {
            float[] st; int n; long from;
            lock (this) {
                if (end < 0) return;
                from = Math.Max(first, end - Hist); n = (int)(end - from);
                st = new float[n * 2];
            }
            Heard(from, st, n);
            try {
                string dir = Path.Combine(Dir, "played");
                Directory.CreateDirectory(dir);
                lock (fileLock) StubAudio.WriteWav(Path.Combine(dir, Name + ".wav"), st, n);
            } catch (IOException) { }
        }

        // ---- IMMDevice ----
        public int Activate(ref Guid iid, int clsCtx, IntPtr activationParams, out object iface) {
            iface = null;
            // Only IAudioClient and, for playback, IAudioSessionManager2 are served; Windows also
            // activates interfaces such as IAudioEndpointVolume, which get E_NOINTERFACE here.
            if (iid == CA.IID_IAudioClient) iface = new StubClient(this);
            else if (iid == CA.IID_IAudioSessionManager2 && Flow == EDataFlow.Render) iface = new StubSessions(this);
            return iface != null ? 0 : CA.E_NOINTERFACE;
        }
        public int OpenPropertyStore(int access, out IPropertyStore store) { store = this; return 0; }
        public int GetId(out string id) { id = Id; return 0; }
        public int GetState(out int state) { state = CA.DEVICE_STATE_ACTIVE; return 0; }

        // ---- IPropertyStore: the endpoint's and its adapter's friendly names ----
        public int GetCount(out int count) { count = 2; return 0; }
        public int GetAt(int index, out PropertyKey key) {
            key = index == 0 ? CA.PKEY_Device_FriendlyName : CA.PKEY_DeviceInterface_FriendlyName;
            return index < 2 ? 0 : CA.E_INVALIDARG;
        }
        public int GetValue(ref PropertyKey key, out PropVariant value) {
            value = new PropVariant();
            string s = key.Equals(CA.PKEY_Device_FriendlyName) ? Name : key.Equals(CA.PKEY_DeviceInterface_FriendlyName) ? Adapter : null;
            if (s != null) { value.Vt = CA.VT_LPWSTR; value.P = Marshal.StringToCoTaskMemUni(s); }
            return 0;
        }
    }

    // One stream: capture from a recording endpoint (its WAV), loopback of a playback endpoint
    // (what was played to it), process loopback (application WAVs), or render to a playback
    // endpoint. A stream holds its endpoint from Initialize until Stop.
    class StubClient : IAudioClient, IAudioCaptureClient, IAudioRenderClient {
        readonly StubEndpoint ep;
        readonly int pid; readonly bool include, procLoopback;
        bool init, started, render, excl, evMode;
        int ch, bufFrames;
        long start, done, queueEnd;
        readonly List<float> pre = new List<float>();
        EventWaitHandle evt;
        IntPtr buf = IntPtr.Zero;
        float[] st = new float[StubAudio.Period * 2];
        Process target;
        Dictionary<string, List<int>> apps; long appsAt;

        public StubClient(StubEndpoint e) { ep = e; }
        public StubClient(int pid, bool include) { this.pid = pid; this.include = include; procLoopback = true; }

        public void Signal() { EventWaitHandle e = evt; if (e != null) try { e.Set(); } catch (Exception) { } }

        static bool Float32At48k(IntPtr f, out int channels) {
            channels = Marshal.ReadInt16(f, 2);
            int tag = (ushort)Marshal.ReadInt16(f, 0);
            if (tag == 0xFFFE) tag = Marshal.ReadInt16(f, 24);   // SubFormat.Data1
            return tag == 3 && Marshal.ReadInt16(f, 14) == 32 && Marshal.ReadInt32(f, 4) == StubAudio.Rate && channels > 0;
        }

        // ---- IAudioClient ----
        public int Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr sessionGuid) {
            if (init) return CA.AUDCLNT_E_ALREADY_INITIALIZED;
            bool loop = (streamFlags & CA.AUDCLNT_STREAMFLAGS_LOOPBACK) != 0;
            excl = shareMode == CA.AUDCLNT_SHAREMODE_EXCLUSIVE;
            // Only float32 at 48 kHz passes, in either share mode; Windows' exclusive mode accepts
            // any format the device supports.
            if (!Float32At48k(format, out ch)) return CA.AUDCLNT_E_UNSUPPORTED_FORMAT;
            if ((excl && loop) || (loop && !procLoopback && ep.Flow != EDataFlow.Render)) return CA.E_INVALIDARG;
            if (!procLoopback) {
                int hr = ep.Join(this, excl);
                if (hr < 0) return hr;
                render = ep.Flow == EDataFlow.Render && !loop;
            } else {
                try { target = Process.GetProcessById(pid); } catch (ArgumentException) { }
            }
            evMode = (streamFlags & CA.AUDCLNT_STREAMFLAGS_EVENTCALLBACK) != 0;
            bufFrames = (int)Math.Max(StubAudio.Period, (excl ? periodicity : bufferDuration) * StubAudio.Rate / 10000000);
            buf = Marshal.AllocHGlobal(bufFrames * ch * 4);
            init = true;
            return 0;
        }
        public int GetBufferSize(out uint frames) { frames = (uint)bufFrames; return init ? 0 : CA.AUDCLNT_E_NOT_INITIALIZED; }
        public int GetStreamLatency(out long latency) { latency = StubAudio.PeriodHns; return init ? 0 : CA.AUDCLNT_E_NOT_INITIALIZED; }
        public int GetCurrentPadding(out uint frames) {
            frames = 0;
            if (!init) return CA.AUDCLNT_E_NOT_INITIALIZED;
            if (render) frames = (uint)(started ? Math.Max(0, queueEnd - StubAudio.Now) : pre.Count / 2);
            else { uint p; GetNextPacketSize(out p); frames = p; }
            return 0;
        }
        public int IsFormatSupported(int shareMode, IntPtr format, IntPtr closestMatch) {
            int c;
            // Never offers a closest match: an unsupported format gives
            // AUDCLNT_E_UNSUPPORTED_FORMAT, where Windows' shared mode may return S_FALSE with a
            // suggested format.
            if (closestMatch != IntPtr.Zero) Marshal.WriteIntPtr(closestMatch, IntPtr.Zero);
            return Float32At48k(format, out c) ? 0 : CA.AUDCLNT_E_UNSUPPORTED_FORMAT;
        }
        public int GetMixFormat(out IntPtr format) {                         // 48 kHz stereo float32
            IntPtr f = CA.AllocFormat();
            byte[] b = new byte[40];
            Marshal.Copy(f, b, 0, 40);
            Marshal.FreeHGlobal(f);
            format = Marshal.AllocCoTaskMem(40);                             // the caller frees it with FreeCoTaskMem
            Marshal.Copy(b, 0, format, 40);
            return 0;
        }
        public int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod) { defaultPeriod = minimumPeriod = StubAudio.PeriodHns; return 0; }
        /// <summary>
        /// A second Start while running succeeds and restarts the stream's clock; Windows returns
        /// AUDCLNT_E_NOT_STOPPED.
        /// </summary>
        public int Start() {
            if (!init) return CA.AUDCLNT_E_NOT_INITIALIZED;
            if (ep != null) { int hr = ep.Join(this, excl); if (hr < 0) return hr; }
            start = StubAudio.Now; queueEnd = start; started = true;
            if (render && pre.Count > 0) { float[] p = pre.ToArray(); pre.Clear(); ep.Play(start, p, p.Length / 2); queueEnd = start + p.Length / 2; }
            StubAudio.Tick(this, true);
            return 0;
        }
        public int Stop() {
            if (!init) return CA.AUDCLNT_E_NOT_INITIALIZED;
            started = false;
            StubAudio.Tick(this, false);
            // Stop drops the endpoint hold, so a stopped exclusive stream no longer blocks others;
            // on Windows the hold lasts until the client is released.
            if (ep != null) { ep.Leave(this); if (render) ep.Flush(); }
            return 0;
        }
        /// <summary>
        /// Always succeeds, even before Initialize or while started; Windows refuses both.
        /// </summary>
        public int Reset() { done = 0; pre.Clear(); queueEnd = StubAudio.Now; return 0; }
        public int SetEventHandle(IntPtr handle) {
            if (!evMode) return unchecked((int)0x88890014);          // AUDCLNT_E_EVENTHANDLE_NOT_EXPECTED
            evt = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle(handle, false) };
            return 0;
        }
        public int GetService(ref Guid iid, out object service) {
            service = null;
            if (!init) return CA.AUDCLNT_E_NOT_INITIALIZED;
            if ((iid == CA.IID_IAudioRenderClient && render) || (iid == CA.IID_IAudioCaptureClient && !render)) service = this;
            return service != null ? 0 : CA.E_NOINTERFACE;
        }

        // ---- IAudioCaptureClient: 480-frame packets as wall-clock time makes them ----
        public int GetNextPacketSize(out uint frames) {
            frames = 0;
            if (!started) return 0;
            long avail = StubAudio.Now - start - done;
            if (avail > StubAudio.Rate) { done = StubAudio.Now - start - StubAudio.Period; avail = StubAudio.Period; }   // tertinggal >1 s: loncat
            if (avail >= StubAudio.Period) frames = StubAudio.Period;
            return 0;
        }
        public int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition) {
            uint n; GetNextPacketSize(out n);
            // flags stay 0, so the one-second jump above carries no
            // AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY, and qpcPosition is always 0, unlike Windows.
            data = buf; frames = n; flags = 0; devicePosition = (ulong)done; qpcPosition = 0;
            if (n == 0) return 0x08890001;                                     // AUDCLNT_S_BUFFER_EMPTY
            Fill(start + done, (int)n);
            float[] o = new float[n * ch];
            for (int f = 0; f < n; f++)
                for (int c = 0; c < ch; c++) o[f * ch + c] = ch == 1 ? (st[f * 2] + st[f * 2 + 1]) * 0.5f : (c < 2 ? st[f * 2 + c] : 0f);
            Marshal.Copy(o, 0, buf, o.Length);
            return 0;
        }
        public int ReleaseBuffer(uint frames) { done += frames; return 0; }

        // The source's frames from absolute position pos into st (stereo).
        void Fill(long pos, int n) {
            Array.Clear(st, 0, n * 2);
            if (!procLoopback && ep.Flow == EDataFlow.Render) { ep.Heard(pos, st, n); return; }
            if (!procLoopback) { Loop(ep.Recording(), pos, n); return; }
            if (apps == null || StubAudio.Now - appsAt > StubAudio.Rate) { apps = StubAudio.RunningApps(); appsAt = StubAudio.Now; }
            foreach (KeyValuePair<string, List<int>> a in apps) {
                bool mine = a.Value.Contains(pid);
                if (include ? (mine && target != null && !target.HasExited) : !mine)
                    Loop(StubAudio.Wav(Path.Combine(Path.Combine(StubAudio.Dir, "apps"), a.Key + ".wav")), pos, n);
            }
        }
        void Loop(float[] wav, long pos, int n) {
            if (wav == null || wav.Length < 2) return;
            long len = wav.Length / 2;
            for (int f = 0; f < n; f++) { long i = (pos + f) % len; st[f * 2] += wav[i * 2]; st[f * 2 + 1] += wav[i * 2 + 1]; }
        }

        // ---- IAudioRenderClient: played 48 frames per ms of the queue ----
        public int GetBuffer(uint frames, out IntPtr data) {
            data = IntPtr.Zero;
            uint pad; GetCurrentPadding(out pad);
            if (frames > bufFrames || (!excl && frames + pad > bufFrames)) return CA.AUDCLNT_E_BUFFER_TOO_LARGE;
            data = buf;
            return 0;
        }
        public int ReleaseBuffer(uint frames, uint flags) {
            int n = (int)frames;
            float[] o = new float[n * ch], p = new float[n * 2];
            if ((flags & CA.AUDCLNT_BUFFERFLAGS_SILENT) == 0) Marshal.Copy(buf, o, 0, o.Length);
            for (int f = 0; f < n; f++) { p[f * 2] = o[f * ch]; p[f * 2 + 1] = o[f * ch + (ch > 1 ? 1 : 0)]; }
            if (!started) { pre.AddRange(p); return 0; }
            long at = Math.Max(queueEnd, StubAudio.Now);
            ep.Play(at, p, n);
            queueEnd = at + n;
            return 0;
        }
    }

    // The audio sessions of the default playback endpoint: one playing session for each running
    // process that has a sound in apps/.
    class StubSessions : IAudioSessionManager2, IAudioSessionEnumerator {
        readonly List<StubSession> list = new List<StubSession>();
        public StubSessions(StubEndpoint ep) {
            StubEndpoint def;
            StubAudio.Endpoints(EDataFlow.Render, out def);
            if (def == ep)
                foreach (KeyValuePair<string, List<int>> a in StubAudio.RunningApps())
                    foreach (int pid in a.Value) list.Add(new StubSession(pid));
        }
        /// <summary>
        /// This and GetSimpleAudioVolume return E_NOTIMPL; Windows hands out the session's control
        /// and volume.
        /// </summary>
        public int GetAudioSessionControl(IntPtr sessionGuid, int flags, out IntPtr control) { control = IntPtr.Zero; return CA.E_NOTIMPL; }
        public int GetSimpleAudioVolume(IntPtr sessionGuid, int flags, out IntPtr volume) { volume = IntPtr.Zero; return CA.E_NOTIMPL; }
        public int GetSessionEnumerator(out IAudioSessionEnumerator sessions) { sessions = this; return 0; }
        public int GetCount(out int count) { count = list.Count; return 0; }
        public int GetSession(int index, out IAudioSessionControl2 session) {
            session = index >= 0 && index < list.Count ? list[index] : null;
            return session != null ? 0 : CA.E_INVALIDARG;
        }
    }

    class StubSession : IAudioSessionControl2 {
        readonly int pid;
        public StubSession(int pid) { this.pid = pid; }
        /// <summary>
        /// Every session reports active, whether or not its process is playing.
        /// </summary>
        public int GetState(out int state) { state = 1; return 0; }                 // AudioSessionStateActive
        public int GetDisplayName(out string name) { name = ""; return 0; }
        public int SetDisplayName(IntPtr name, IntPtr eventContext) { return CA.E_NOTIMPL; }
        public int GetIconPath(out IntPtr path) { path = IntPtr.Zero; return CA.E_NOTIMPL; }
        public int SetIconPath(IntPtr path, IntPtr eventContext) { return CA.E_NOTIMPL; }
        public int GetGroupingParam(out Guid grouping) { grouping = Guid.Empty; return CA.E_NOTIMPL; }
        public int SetGroupingParam(IntPtr grouping, IntPtr eventContext) { return CA.E_NOTIMPL; }
        public int RegisterAudioSessionNotification(IntPtr events) { return CA.E_NOTIMPL; }
        public int UnregisterAudioSessionNotification(IntPtr events) { return CA.E_NOTIMPL; }
        public int GetSessionIdentifier(out IntPtr id) { id = IntPtr.Zero; return CA.E_NOTIMPL; }
        public int GetSessionInstanceIdentifier(out IntPtr id) { id = IntPtr.Zero; return CA.E_NOTIMPL; }
        public int GetProcessId(out uint id) { id = (uint)pid; return 0; }
    }
}
