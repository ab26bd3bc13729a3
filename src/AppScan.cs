using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TelviRia {
    // Aplikasi yang sedang punya sesi audio di perangkat playback (sumber "Aplikasi").
    static class AppScan {
        const int AudioSessionStateActive = 1;

        // Calls each(pid, state, session) for every audio session on every active playback endpoint.
        static void EachSession(Action<int, int, IAudioSessionControl2> each) {
            IMMDeviceEnumerator en = CA.NewEnum(); IMMDeviceCollection col = null;
            try {
                CA.Check(en.EnumAudioEndpoints(EDataFlow.Render, CA.DEVICE_STATE_ACTIVE, out col), "EnumAudioEndpoints");
                uint n; CA.Check(col.GetCount(out n), "GetCount");
                for (uint i = 0; i < n; i++) {
                    IMMDevice dev = null; IAudioSessionManager2 mgr = null; IAudioSessionEnumerator se = null;
                    try {
                        object o; Guid iid = CA.IID_IAudioSessionManager2; int cnt;
                        if (col.Item(i, out dev) < 0 || dev.Activate(ref iid, CA.CLSCTX_ALL, IntPtr.Zero, out o) < 0) continue;
                        mgr = (IAudioSessionManager2)o;
                        if (mgr.GetSessionEnumerator(out se) < 0 || se.GetCount(out cnt) < 0) continue;
                        for (int k = 0; k < cnt; k++) {
                            IAudioSessionControl2 s; uint pid; int state;
                            if (se.GetSession(k, out s) < 0) continue;
                            try {
                                if (s.GetProcessId(out pid) >= 0 && s.GetState(out state) >= 0) each((int)pid, state, s);
                            } finally { CA.Rel(s); }
                        }
                    } finally { CA.Rel(se); CA.Rel(mgr); CA.Rel(dev); }
                }
            } finally { CA.Rel(col); CA.Rel(en); }
        }

        static string ProcName(int pid) {
            try { using (Process p = Process.GetProcessById(pid)) return p.ProcessName; } catch { return ""; }
        }

        // Nama tampilan: nama sesi, deskripsi file program, atau nama proses.
        static string Title(IAudioSessionControl2 s, int pid, string proc) {
            string dn;
            if (s.GetDisplayName(out dn) >= 0 && !string.IsNullOrEmpty(dn) && !dn.StartsWith("@")) return dn;
            try {
                using (Process p = Process.GetProcessById(pid)) {
                    string d = p.MainModule.FileVersionInfo.FileDescription;
                    if (!string.IsNullOrEmpty(d)) return d;
                }
            } catch { }
            return proc;
        }

        /// <summary>
        /// One entry per process name, this program left out; Active when one of its sessions
        /// is playing now.
        /// </summary>
        public static List<AppInfo> ListApps() {
            List<AppInfo> list = new List<AppInfo>();
            int self = Process.GetCurrentProcess().Id;
            EachSession((pid, state, s) => {
                if (pid == 0 || pid == self) return;          // 0 = suara sistem
                string proc = ProcName(pid);
                if (proc.Length == 0) return;
                AppInfo a = list.Find(x => string.Equals(x.Proc, proc, StringComparison.OrdinalIgnoreCase));
                if (a == null) { a = new AppInfo { Proc = proc, Title = Title(s, pid, proc) }; list.Add(a); }
                if (state == AudioSessionStateActive) a.Active = true;
            });
            list.Sort((x, y) => string.Compare(x.Title, y.Title, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        // PID proses bernama procName: yang punya sesi audio lebih dulu (browser punya banyak proses), else 0.
        public static int FindPid(string procName) {
            int found = 0;
            try {
                EachSession((pid, state, s) => {
                    if (found == 0 && pid != 0 && string.Equals(ProcName(pid), procName, StringComparison.OrdinalIgnoreCase)) found = pid;
                });
            } catch { }
            if (found != 0) return found;
            foreach (Process p in Process.GetProcessesByName(procName)) {
                if (found == 0) found = p.Id;
                p.Dispose();
            }
            return found;
        }
    }
}
