// STAND-IN, not Windows: replaces src/Win32.cs on machines without Windows' audio stack (see
// README). MMDeviceEnumerator lists the endpoints of the folder in TELVIRIA_AUDIO_DIR
// (StubAudio.cs); Native answers process calls through System.Diagnostics.Process, starts
// process-loopback activations on that folder's application sounds, and lets the rest succeed
// doing nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace TelviRia {
    class MMDeviceEnumerator : IMMDeviceEnumerator {
        /// <summary>
        /// stateMask is ignored, so every listed endpoint is returned; Windows returns only
        /// endpoints in the requested states.
        /// </summary>
        public int EnumAudioEndpoints(EDataFlow flow, int stateMask, out IMMDeviceCollection devices) {
            StubEndpoint def;
            devices = new StubCollection(StubAudio.Endpoints(flow, out def));
            return 0;
        }
        public int GetDefaultAudioEndpoint(EDataFlow flow, ERole role, out IMMDevice device) {
            StubEndpoint def;
            StubAudio.Endpoints(flow, out def);
            device = def;
            return def != null ? 0 : CA.E_NOTFOUND;
        }
        public int GetDevice(string id, out IMMDevice device) {
            StubEndpoint def;
            device = null;
            foreach (EDataFlow f in new[] { EDataFlow.Render, EDataFlow.Capture })
                foreach (StubEndpoint e in StubAudio.Endpoints(f, out def)) if (e.Id == id) device = e;
            return device != null ? 0 : CA.E_NOTFOUND;
        }
    }

    class StubCollection : IMMDeviceCollection {
        readonly List<StubEndpoint> list;
        public StubCollection(List<StubEndpoint> l) { list = l; }
        public int GetCount(out uint count) { count = (uint)list.Count; return 0; }
        public int Item(uint index, out IMMDevice device) {
            device = index < list.Count ? list[(int)index] : null;
            return device != null ? 0 : CA.E_INVALIDARG;
        }
    }

    class StubActivation : IActivateAudioInterfaceAsyncOperation {
        readonly int hr; readonly object client;
        public StubActivation(int hr, object client) { this.hr = hr; this.client = client; }
        public int GetActivateResult(out int activateResult, out object iface) { activateResult = hr; iface = client; return 0; }
    }

    static class Native {
        static readonly Dictionary<long, Process> handles = new Dictionary<long, Process>();
        static long nextHandle = 1;

        /// <summary>
        /// Returns a fixed handle without registering the thread with MMCSS, as Windows would.
        /// </summary>
        public static IntPtr AvSetMmThreadCharacteristics(string taskName, ref int taskIndex) { return new IntPtr(1); }
        public static bool AvRevertMmThreadCharacteristics(IntPtr handle) { return true; }
        public static uint timeBeginPeriod(uint ms) { return 0; }
        public static uint timeEndPeriod(uint ms) { return 0; }
        public static int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size) { return 0; }

        /// <summary>
        /// access and inheritHandle are ignored; the result is only a key into handles, not a
        /// kernel handle.
        /// </summary>
        public static IntPtr OpenProcess(int access, bool inheritHandle, int processId) {
            Process p;
            try { p = Process.GetProcessById(processId); } catch (ArgumentException) { return IntPtr.Zero; }
            lock (handles) { handles[nextHandle] = p; return new IntPtr(nextHandle++); }
        }
        // 0 = the process has ended, 0x102 = still running after ms, 0xFFFFFFFF = bad handle.
        public static uint WaitForSingleObject(IntPtr handle, uint milliseconds) {
            Process p;
            lock (handles) if (!handles.TryGetValue(handle.ToInt64(), out p)) return 0xFFFFFFFF;
            return p.WaitForExit((int)milliseconds) ? 0u : 0x102u;
        }
        public static bool CloseHandle(IntPtr handle) {
            Process p;
            lock (handles) { if (!handles.TryGetValue(handle.ToInt64(), out p)) return false; handles.Remove(handle.ToInt64()); }
            p.Dispose();
            return true;
        }

        // Reads AUDIOCLIENT_ACTIVATION_PARAMS from the PROPVARIANT blob and completes on a pool
        // thread with a capture client on that process's sound (or all application sound but it).
        public static int ActivateAudioInterfaceAsync(string deviceInterfacePath, ref Guid riid, IntPtr activationParams,
            IActivateAudioInterfaceCompletionHandler completionHandler, out IActivateAudioInterfaceAsyncOperation operation) {
            operation = null;
            if (deviceInterfacePath != CA.PROCESS_LOOPBACK_PATH || activationParams == IntPtr.Zero) return CA.E_INVALIDARG;
            PropVariant pv = (PropVariant)Marshal.PtrToStructure(activationParams, typeof(PropVariant));
            if (pv.Vt != CA.VT_BLOB || pv.P.ToInt64() < 12 || Marshal.ReadInt32(pv.P2, 0) != 1) return CA.E_INVALIDARG;
            int pid = Marshal.ReadInt32(pv.P2, 4), mode = Marshal.ReadInt32(pv.P2, 8);
            StubActivation op = riid == CA.IID_IAudioClient
                ? new StubActivation(0, new StubClient(pid, mode == 0)) : new StubActivation(CA.E_NOINTERFACE, null);
            operation = op;
            ThreadPool.QueueUserWorkItem(_ => completionHandler.ActivateCompleted(op));
            return 0;
        }
    }
}
