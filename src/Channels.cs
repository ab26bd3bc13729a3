/*
 * Moves audio between WASAPI endpoints and the mixing engine on dedicated threads, and holds
 * per-slot input and output state that those threads and the rest of the program share through
 * volatile fields. AudioWorker owns the thread and calls Run again and again until Stop, turning
 * any exception into ERROR status and napping 2 s between attempts. CaptureWorker opens a
 * process-loopback stream (one app, or everything except this process) or a device/loopback
 * stream, converts each packet to interleaved stereo float and hands it to Engine.Push.
 * RenderWorker pulls frames from Engine.Mix into an output device, either in shared mode or in
 * exclusive mode through FormatSink. In shared mode it retries exclusive every 3 s, and in
 * exclusive mode on a virtual adapter it starts GuardWorkers that hold the sibling endpoints with
 * silence.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace TelviRia {
    /// <summary>
    /// The capture worker fills Resolved, Adapter, ActiveDeviceId, PeriodMs and LowLatency;
    /// volatile lets other threads read those and the settings without locks.
    /// </summary>
    class InChan {                              // slot input
        public int Index;
        public volatile SourceSpec Src = new SourceSpec();
        public string Label = "";
        public volatile string Resolved = "", Adapter = "";
        public float Fader = 0.75f;
        public volatile float Gain = 1f;
        public volatile bool Mute;
        public readonly ChanDsp Dsp = new ChanDsp();
        public readonly ChanProc Proc = new ChanProc();
        public volatile float Peak, PeakPre;
        public volatile int Clips;
        public volatile CaptureWorker Worker;
        public volatile string ActiveDeviceId = "";
        /// <summary>
        /// Set from PeriodFrames / 48, so it assumes 48 frames per ms; process-loopback sources fix
        /// it at 10.
        /// </summary>
        public volatile float PeriodMs;            // periode buffer aktual
        public volatile bool LowLatency;
    }
    /// <summary>
    /// Running is true only while a render path is pulling from Engine.Mix; ExclusiveActive only
    /// while RunExclusive is running.
    /// </summary>
    class OutChan {                             // slot output
        public int Index;
        public string DeviceId, DeviceName = "", Label = "";
        public volatile string Resolved = "", Adapter = "";
        public float Fader = 0.75f;
        public volatile float Gain = 1f;
        public volatile bool Mute;
        public readonly ChanDsp Dsp = new ChanDsp();
        public readonly ChanProc Proc = new ChanProc();
        public volatile float PeakL, PeakR;
        public volatile int Clips;
        public volatile RenderWorker Worker;
        public volatile string ActiveDeviceId = "";
        public volatile bool Running;
        public volatile float BufferMs;
        public volatile bool LowLatency;
        public volatile bool Exclusive;            // minta eksklusif (low latency sejati)
        public volatile bool ExclusiveActive;      // benar-benar jalan eksklusif
        /// <summary>
        /// Holds the reason the last exclusive attempt failed; cleared when Run opens a device or
        /// switches to exclusive.
        /// </summary>
        public volatile string ExclusiveNote = "";
    }

    /// <summary>
    /// Because Run is simply called again after it returns or throws, subclasses free everything in
    /// finally and reopen from scratch on each call.
    /// </summary>
    abstract class AudioWorker {
        protected volatile bool stopFlag;
        Thread th;
        public void Start(string name) {
            th = new Thread(Loop);
            th.Name = name; th.IsBackground = true; th.Priority = ThreadPriority.Highest;
            th.SetApartmentState(ApartmentState.MTA);
            th.Start();
        }
        /// <summary>
        /// Waits at most 2.5 s; if Run is blocked longer, Stop returns while the background thread
        /// is still alive.
        /// </summary>
        public void Stop() { stopFlag = true; if (th != null) th.Join(2500); }
        void Loop() {
            IntPtr mm = IntPtr.Zero;
            // Registers the thread with MMCSS under the Pro Audio task; a failure is ignored and
            // mm stays zero, so the revert at exit is skipped.
            try { int t = 0; mm = Native.AvSetMmThreadCharacteristics("Pro Audio", ref t); } catch { }
            while (!stopFlag) {
                try { Run(); }
                catch (Exception x) { Error = CA.Describe(x); Status = "ERROR"; }
                // The retry pause covers a waiting app or a lost device and is skipped once Stop
                // is requested.
                if (!stopFlag) Nap(2000);
            }
            Status = "OFF";
            if (mm != IntPtr.Zero) { try { Native.AvRevertMmThreadCharacteristics(mm); } catch { } }
        }
        /// <summary>
        /// Sleeps in 50 ms steps so Stop cuts the wait short; Nap(2000) is 40 steps, and any ms
        /// from 1 to 50 still sleeps once.
        /// </summary>
        protected void Nap(int ms) { for (int i = 0; i < ms && !stopFlag; i += 50) Thread.Sleep(50); }
        public volatile string Status = "START", Error = "";   // START|LIVE|WAIT|ERROR|OFF
        protected abstract void Run();
    }

    /// <summary>
    /// One Run opens one capture stream and loops until Stop or until the watched app exits; each
    /// return lets the base loop retry 2 s later.
    /// </summary>
    class CaptureWorker : AudioWorker {
        readonly Engine eng;
        readonly InChan ch;
        readonly SourceSpec spec;
        public CaptureWorker(Engine e, InChan c, SourceSpec s) { eng = e; ch = c; spec = s; }
        protected override void Run() {
            IMMDeviceEnumerator en = null; IMMDevice dev = null; IAudioClient ac = null; IAudioCaptureClient cap = null;
            // Format block passed to Initialize or OpenStream; allocated before the try so finally
            // always frees it.
            IntPtr fmt = CA.AllocFormat();
            AutoResetEvent evt = new AutoResetEvent(false);
            IntPtr procH = IntPtr.Zero;
            try {
                // Defaults for process loopback, which is event-driven stereo; the device path
                // overwrites both from StreamInfo.
                bool useEvent = true; int channels = 2;
                int appPid = 0;
                if (spec.Type == SrcType.App || spec.Type == SrcType.SystemAll) {
                    int pid;
                    bool include;
                    if (spec.Type == SrcType.SystemAll) {
                        pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                        include = false;   // exclusion: semua suara KECUALI TelviRia (tanpa loop-feedback)
                        ch.Resolved = "Semua aplikasi kecuali TelviRia";
                    } else {
                        pid = AppScan.FindPid(spec.Id);
                        // Returning with WAIT makes the base loop retry in 2 s, so capture begins
                        // by itself once the app is running.
                        if (pid <= 0) { Status = "WAIT"; Error = "Aplikasi belum dibuka - menunggu..."; ch.Resolved = spec.Id + ".exe"; return; }
                        include = true;
                        appPid = pid;
                        ch.Resolved = spec.Id + ".exe  (PID " + pid + ")";
                    }
                    ch.ActiveDeviceId = "";
                    ac = CA.ActivateProcessLoopback(pid, include);
                    // Requests a 20 ms shared buffer with automatic PCM conversion to the fmt
                    // layout; EVENTCALLBACK lets the client signal the event set below.
                    int rc = ac.Initialize(CA.AUDCLNT_SHAREMODE_SHARED,
                        CA.AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | CA.AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY | CA.AUDCLNT_STREAMFLAGS_EVENTCALLBACK | CA.AUDCLNT_STREAMFLAGS_LOOPBACK,
                        20 * CA.REFTIMES_PER_MS, 0, fmt, IntPtr.Zero);
                    CA.Check(rc, "Initialize (app)");
                    ch.PeriodMs = 10f; ch.LowLatency = false;   // app: jalur shared biasa
                } else {
                    bool lb = (spec.Type == SrcType.Loopback);
                    en = CA.NewEnum();
                    dev = CA.GetDevice(en, spec.Id, lb ? EDataFlow.Render : EDataFlow.Capture);
                    // ActiveDeviceId is recorded only when looping back a render endpoint; for a
                    // capture endpoint it stays empty.
                    ch.ActiveDeviceId = lb ? CA.GetId(dev) : "";
                    ch.Resolved = CA.GetName(dev);
                    ch.Adapter = CA.GetAdapter(dev);
                    StreamInfo info = CA.OpenStream(dev, lb ? CA.AUDCLNT_STREAMFLAGS_LOOPBACK : 0, !lb, fmt);
                    ac = info.Client; useEvent = info.UseEvent; channels = info.Channels;
                    // Period in ms at 48 kHz: 480 frames gives 10.
                    ch.PeriodMs = info.PeriodFrames / 48f;
                    ch.LowLatency = info.LowLatency;
                }
                // Only event-driven clients get the handle; otherwise the loop below polls every 2
                // ms.
                if (useEvent) CA.Check(ac.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle()), "SetEventHandle");
                object o; Guid iid = CA.IID_IAudioCaptureClient;
                CA.Check(ac.GetService(ref iid, out o), "GetService");
                cap = (IAudioCaptureClient)o;
                CA.Check(ac.Start(), "Start");
                if (appPid > 0) procH = Native.OpenProcess(0x00100000, false, appPid);   // SYNCHRONIZE, deteksi app-menutup
                Status = "LIVE"; Error = "";
                // Scratch buffers reused across packets; each grows when a packet is larger and
                // never shrinks.
                float[] sbuf = new float[4096], sbN = new float[4096];
                int lastProcChk = Environment.TickCount;
                while (!stopFlag) {
                    if (useEvent) evt.WaitOne(20); else Thread.Sleep(2);   // legacy/WASAPI-lama: polling eksplisit
                    // Drains every queued packet before waiting again, since one signal may cover
                    // several packets.
                    while (true) {
                        CA.Check(cap.GetNextPacketSize(out uint packet), "GetNextPacketSize");
                        if (packet == 0) break;
                        CA.Check(cap.GetBuffer(out IntPtr data, out uint nframes, out uint flags, out ulong _, out ulong _), "GetBuffer");
                        // n counts interleaved stereo samples whatever the device's channel count:
                        // 441 frames gives 882 floats.
                        int n = (int)nframes * 2;
                        if (n > sbuf.Length) sbuf = new float[n];
                        // Silent or null packets become zeros, so the engine still receives the
                        // right number of frames.
                        if ((flags & CA.AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == IntPtr.Zero) {
                            Array.Clear(sbuf, 0, n);
                        } else if (channels == 2) {
                            Marshal.Copy(data, sbuf, 0, n);
                        } else {
                            // Other channel counts are folded to stereo: mono is copied to both
                            // sides, otherwise only the first two channels are kept; with 6
                            // channels, frame f takes samples 6f and 6f+1.
                            int ns = (int)nframes * channels;
                            if (ns > sbN.Length) sbN = new float[ns];
                            Marshal.Copy(data, sbN, 0, ns);
                            for (int f = 0; f < nframes; f++) {
                                sbuf[f * 2] = sbN[f * channels];
                                sbuf[f * 2 + 1] = channels == 1 ? sbN[f * channels] : sbN[f * channels + 1];
                            }
                        }
                        // Released before Push because the samples are already copied into sbuf.
                        cap.ReleaseBuffer(nframes);
                        // Push gets the reused sbuf with n valid samples, which the next packet
                        // overwrites.
                        eng.Push(ch, sbuf, n);
                    }
                    // Deteksi app ditutup: cek handle proses tiap ~1,5 detik.
                    if (procH != IntPtr.Zero && Environment.TickCount - lastProcChk > 1500) {
                        lastProcChk = Environment.TickCount;
                        if (Native.WaitForSingleObject(procH, 0) == 0) {   // 0 = proses sudah selesai
                            Status = "WAIT"; Error = "Aplikasi ditutup - menunggu dibuka lagi...";
                            // Leaving the loop stops the stream and returns, so the base loop naps
                            // and Run waits on FindPid again.
                            break;
                        }
                    }
                }
                // A failing Stop is swallowed so an orderly exit does not end in ERROR status.
                try { ac.Stop(); } catch { }
            } finally {
                if (procH != IntPtr.Zero) Native.CloseHandle(procH);
                CA.Rel(cap); CA.Rel(ac); CA.Rel(dev); CA.Rel(en);
                Marshal.FreeHGlobal(fmt);
                evt.Close();
            }
        }
    }

    // Penulis sampel hasil-miks ke format device (float32 default; PCM16/24/32 untuk eksklusif).
    class FormatSink {
        /// <summary>
        /// Only one of wf, ws, wi and wb is allocated, chosen by isFloat and bits; any integer
        /// width other than 16 or 32 takes the packed 3-byte path.
        /// </summary>
        readonly int ch, bits;
        readonly bool isFloat;
        readonly float[] wf; readonly short[] ws; readonly int[] wi; readonly byte[] wb;
        public FormatSink(int ch, int bits, bool isFloat, int frames) {
            this.ch = ch; this.bits = bits; this.isFloat = isFloat;
            // Sized for the constructor's frames, so Write must not be given more frames than
            // that.
            int n = frames * ch;
            if (isFloat) wf = new float[n];
            else if (bits == 16) ws = new short[n];
            else if (bits == 32) wi = new int[n];
            else wb = new byte[n * 3];
        }
        // Downmix + clamp ke ±1: tanpa ini total >±1 dapat wrap di device integer; channel ekstra diisi nol.
        float S(float[] mix, int f, int c) {
            // Mono averages L and R: 0.8 and 0.4 give 0.6; with four channels, c = 2 and 3 get 0.
            float v = ch == 1 ? (mix[f * 2] + mix[f * 2 + 1]) * 0.5f : (c < 2 ? mix[f * 2 + c] : 0f);
            return v > 1f ? 1f : (v < -1f ? -1f : v);
        }
        public void Write(float[] mix, int frames, IntPtr dst) {
            int total = frames * ch;
            // Float stereo already matches the mix layout, so it is copied straight and this path
            // does no clamping.
            if (isFloat && ch == 2) { Marshal.Copy(mix, 0, dst, total); return; }
            // p and wi2 advance together; p indexes 3-byte samples in wb.
            int p = 0, wi2 = 0;
            for (int f = 0; f < frames; f++)
                for (int c = 0; c < ch; c++, p++, wi2++) {
                    // Scaling: 16-bit by 32767, 32-bit by 2147483647 in double, 24-bit by 8388607
                    // stored little-endian in three bytes; 0.5 in 24-bit truncates to 4194303
                    // (0x3FFFFF).
                    float v = S(mix, f, c);
                    if (isFloat) wf[wi2] = v;
                    else if (bits == 16) ws[wi2] = (short)(v * 32767f);
                    else if (bits == 32) wi[wi2] = (int)((double)v * 2147483647);
                    else { int q = (int)(v * 8388607f); wb[p * 3] = (byte)q; wb[p * 3 + 1] = (byte)(q >> 8); wb[p * 3 + 2] = (byte)(q >> 16); }
                }
            // Copies total values, or total * 3 bytes for 24-bit.
            if (isFloat) Marshal.Copy(wf, 0, dst, total);
            else if (bits == 16) Marshal.Copy(ws, 0, dst, total);
            else if (bits == 32) Marshal.Copy(wi, 0, dst, total);
            else Marshal.Copy(wb, 0, dst, total * 3);
        }
    }

    // Penjaga channel virtual: saat output virtual cable berjalan eksklusif, endpoint render lain
    // pada adapter yang sama dibuka eksklusif dan terus diisi silence.
    class GuardWorker : AudioWorker {
        readonly string devId;
        public GuardWorker(string id) { devId = id; }
        /// <summary>
        /// Opens the endpoint in exclusive mode, writes one silent period before Start, then
        /// answers each event with another silent period; the 200 ms timeout only rechecks
        /// stopFlag.
        /// </summary>
        protected override void Run() {
            IMMDeviceEnumerator en = null; IMMDevice dev = null; IAudioRenderClient rend = null;
            CA.Excl x = null;
            AutoResetEvent evt = new AutoResetEvent(false);
            try {
                en = CA.NewEnum(); dev = CA.GetDevice(en, devId, EDataFlow.Render);
                string ne;
                x = CA.OpenExclusive(dev, false, out ne);
                if (x == null) { Status = "WAIT"; Error = ne; return; }   // channel lain sedang eksklusif — jangan rebutan
                CA.Check(x.Client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle()), "SetEventHandle");
                object o; Guid iid = CA.IID_IAudioRenderClient;
                CA.Check(x.Client.GetService(ref iid, out o), "GetService");
                rend = (IAudioRenderClient)o;
                IntPtr dp;
                CA.Check(rend.GetBuffer(x.Frames, out dp), "GetBuffer");
                CA.Check(rend.ReleaseBuffer(x.Frames, CA.AUDCLNT_BUFFERFLAGS_SILENT), "ReleaseBuffer");
                CA.Check(x.Client.Start(), "Start");
                Status = "LIVE"; Error = "";
                while (!stopFlag) {
                    if (evt.WaitOne(200)) {
                        CA.Check(rend.GetBuffer(x.Frames, out dp), "GetBuffer");
                        CA.Check(rend.ReleaseBuffer(x.Frames, CA.AUDCLNT_BUFFERFLAGS_SILENT), "ReleaseBuffer");
                    }
                }
                try { x.Client.Stop(); } catch { }
            } finally {
                CA.Rel(rend);
                // The exclusive client and its format block belong to this worker and are freed
                // here.
                if (x != null) { CA.Rel(x.Client); Marshal.FreeHGlobal(x.Fmt); }
                CA.Rel(dev); CA.Rel(en);
                evt.Close();
            }
        }
    }

    /// <summary>
    /// Run prefers exclusive mode when OutChan.Exclusive is set; otherwise it stays in shared mode
    /// and keeps retrying exclusive every 3 s.
    /// </summary>
    class RenderWorker : AudioWorker {
        readonly Engine eng;
        readonly OutChan oc;
        readonly string devId;
        public RenderWorker(Engine e, OutChan o, string id) { eng = e; oc = o; devId = id; }

        // Jalur eksklusif: event-driven, tiap event satu periode penuh dimiks lalu ditulis dalam format device.
        void RunExclusive(CA.Excl x, AutoResetEvent evt) {
            IAudioRenderClient rend = null;
            // Every guard started below is stopped in finally, after this stream has ended.
            List<GuardWorker> guards = new List<GuardWorker>();
            try {
                IAudioClient a = x.Client;
                CA.Check(a.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle()), "SetEventHandle");
                object o; Guid iidr = CA.IID_IAudioRenderClient;
                CA.Check(a.GetService(ref iidr, out o), "GetService");
                rend = (IAudioRenderClient)o;
                // p is the device period in frames; every event mixes and writes exactly p frames.
                int p = (int)x.Frames;
                IntPtr first;
                // Pre-fills one silent period so the device has data when Start begins playback.
                CA.Check(rend.GetBuffer(x.Frames, out first), "GetBuffer");
                CA.Check(rend.ReleaseBuffer(x.Frames, CA.AUDCLNT_BUFFERFLAGS_SILENT), "ReleaseBuffer");
                if (VirtualMic.IsVirtual(oc.Adapter)) {
                    foreach (DevInfo di in CA.ListDevices(EDataFlow.Render))
                        if (di.Id != oc.ActiveDeviceId && di.Adapter == oc.Adapter) {
                            GuardWorker g = new GuardWorker(di.Id);
                            guards.Add(g); g.Start("ZV-Guard");
                        }
                }
                // Mix buffers hold one period of stereo, matching the frames given to the sink.
                float[] mix = new float[p * 2], mixN = new float[p * 2];
                FormatSink sink = new FormatSink(x.Ch, x.Bits, x.Float, p);
                // Uses the device's actual rate, so 480 frames at 48000 Hz gives 10 ms.
                oc.BufferMs = p * 1000f / x.Rate;
                oc.LowLatency = true;
                // Rings are cleared before Running is set and the stream starts.
                eng.ClearOutRings(oc.Index);
                oc.Running = true;
                oc.ExclusiveActive = true;
                CA.Check(a.Start(), "Start");
                Status = "LIVE"; Error = "";
                while (!stopFlag) {
                    // The 200 ms timeout only rechecks stopFlag.
                    if (evt.WaitOne(200)) {
                        CA.Check(rend.GetBuffer(x.Frames, out IntPtr dst), "GetBuffer");
                        eng.Mix(oc, mix, mixN, p);
                        sink.Write(mix, p, dst);
                        CA.Check(rend.ReleaseBuffer(x.Frames, CA.AUDCLNT_BUFFERFLAGS_NONE), "ReleaseBuffer");
                    }
                }
                try { a.Stop(); } catch { }
            } finally {
                // Reset even when setup threw, so a dead exclusive stream is never shown as
                // running.
                oc.Running = false; oc.ExclusiveActive = false;
                foreach (GuardWorker g in guards) g.Stop();
                // Releases x.Client and frees x.Fmt, so callers must not use x after RunExclusive
                // returns.
                CA.Rel(rend); CA.Rel(x.Client); Marshal.FreeHGlobal(x.Fmt);
            }
        }

        protected override void Run() {
            IMMDeviceEnumerator en = null; IMMDevice dev = null; IAudioClient ac = null; IAudioRenderClient rend = null;
            IntPtr fmt = CA.AllocFormat();
            AutoResetEvent evt = new AutoResetEvent(false);
            // Tracks whether the timer resolution was raised, so finally lowers it only in that
            // case.
            bool timeBegun = false;
            try {
                en = CA.NewEnum();
                dev = CA.GetDevice(en, devId, EDataFlow.Render);
                oc.ActiveDeviceId = CA.GetId(dev);
                oc.Resolved = CA.GetName(dev);
                oc.Adapter = CA.GetAdapter(dev);
                oc.ExclusiveActive = false; oc.ExclusiveNote = "";
                if (oc.Exclusive) {   // Jalur low latency: coba buka eksklusif
                    string ne = "";   // Percobaan singkat, lalu FALLBACK otomatis ke biasa & dicoba lagi berkala
                    CA.Excl x = null;
                    // Up to four attempts 250 ms apart, about 1 s at most; stops early on success
                    // or Stop.
                    for (int i = 0; i < 4 && x == null && !stopFlag; i++) { x = CA.OpenExclusive(dev, true, out ne); if (x == null) Thread.Sleep(250); }
                    // RunExclusive owns and frees x; returning then runs this finally, which
                    // releases dev and en.
                    if (x != null) { RunExclusive(x, evt); return; }
                    oc.ExclusiveNote = "Kunci eksklusif belum bisa (" + ne + ") - sementara mode biasa, dicoba lagi otomatis";
                }
                StreamInfo info = CA.OpenStream(dev, 0, true, fmt);
                ac = info.Client;
                int ch = info.Channels;
                if (info.UseEvent) {
                    CA.Check(ac.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle()), "SetEventHandle");
                } else {
                    // Without an event the loop sleeps 1 ms, so the system timer is raised to 1 ms
                    // resolution for the stream's lifetime.
                    Native.timeBeginPeriod(1); timeBegun = true;
                }
                CA.Check(ac.GetBufferSize(out uint bufFrames), "GetBufferSize");
                // The period is floored at 16 frames.
                int period = (int)Math.Max(16, info.PeriodFrames);
                // Target fill is one period plus the larger of half a period and 96, capped at the
                // buffer: a period of 480 gives 720 frames, a period of 128 gives 224.
                int target = Math.Min((int)bufFrames, period + Math.Max(period / 2, 96));
                object o;
                Guid iidr = CA.IID_IAudioRenderClient;
                CA.Check(ac.GetService(ref iidr, out o), "GetService");
                rend = (IAudioRenderClient)o;
                // Sized to the whole buffer because avail never exceeds target, which is at most
                // bufFrames.
                float[] mix = new float[(int)bufFrames * 2], mixN = new float[(int)bufFrames * 2];
                // A conversion buffer is needed only for non-stereo devices.
                float[] tmp = ch == 2 ? null : new float[(int)bufFrames * ch];
                eng.ClearOutRings(oc.Index);
                oc.Running = true;
                // Assumes 48 frames per ms: 720 frames shows as 15 ms.
                oc.BufferMs = target / 48f;
                oc.LowLatency = info.LowLatency;
                CA.Check(ac.Start(), "Start");
                Status = "LIVE"; Error = "";
                int nextRetry = Environment.TickCount + 3000;
                while (!stopFlag) {
                    if (info.UseEvent) evt.WaitOne(200);
                    else Thread.Sleep(1);                      // tanpa event: polling eksplisit
                    // The signed difference keeps working when TickCount wraps around.
                    if (oc.Exclusive && Environment.TickCount - nextRetry >= 0) {
                        nextRetry = Environment.TickCount + 3000;
                        string ne;
                        // The own shared stream holds the endpoint while it runs, so it is stopped
                        // for the attempt and started again when the attempt fails.
                        try { ac.Stop(); } catch { }
                        CA.Excl x = CA.OpenExclusive(dev, true, out ne);   // device kembali bebas → buat ulang low latency
                        if (x != null) {
                            // The shared client is released and nulled first, so this finally does
                            // not release it a second time.
                            CA.Rel(rend); rend = null; CA.Rel(ac); ac = null;
                            oc.Running = false; oc.ExclusiveNote = "";
                            RunExclusive(x, evt);
                            return;
                        }
                        oc.ExclusiveNote = "Kunci eksklusif belum bisa (" + ne + ") - sementara mode biasa, dicoba lagi otomatis";
                        // The attempt failed, so the shared stream stopped above starts again.
                        CA.Check(ac.Start(), "Start");
                    }
                    // Writes only the gap up to target: with padding 500 and target 720, 220
                    // frames are written; nothing is written when padding is at or above target.
                    CA.Check(ac.GetCurrentPadding(out uint padding), "GetCurrentPadding");
                    int avail = target - (int)padding;
                    if (avail > 0) {
                        CA.Check(rend.GetBuffer((uint)avail, out IntPtr dp), "GetBuffer");
                        eng.Mix(oc, mix, mixN, avail);
                        if (ch == 2) {
                            Marshal.Copy(mix, 0, dp, avail * 2);
                        } else {
                            // Clears the region so channels past the first two stay silent; mono
                            // gets the L/R average.
                            Array.Clear(tmp, 0, avail * ch);
                            for (int f = 0; f < avail; f++) {
                                if (ch == 1) tmp[f] = (mix[f * 2] + mix[f * 2 + 1]) * 0.5f;
                                else { tmp[f * ch] = mix[f * 2]; tmp[f * ch + 1] = mix[f * 2 + 1]; }
                            }
                            Marshal.Copy(tmp, 0, dp, avail * ch);
                        }
                        CA.Check(rend.ReleaseBuffer((uint)avail, CA.AUDCLNT_BUFFERFLAGS_NONE), "ReleaseBuffer");
                    }
                }
                try { ac.Stop(); } catch { }
            } finally {
                oc.Running = false;
                // Restores the timer resolution raised for polling.
                if (timeBegun) Native.timeEndPeriod(1);
                CA.Rel(rend); CA.Rel(ac); CA.Rel(dev); CA.Rel(en);
                Marshal.FreeHGlobal(fmt);
                evt.Close();
            }
        }
    }
}
