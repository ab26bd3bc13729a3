using System;
using System.Collections.Generic;

namespace TelviRia {
    // The settings store (int)Type, so the order of these values is fixed.
    enum SrcType { None, Mic, Loopback, App, SystemAll }

    // Sumber satu slot input: Id = id perangkat ("" = default Windows) atau nama proses aplikasi.
    class SourceSpec {
        public readonly SrcType Type;
        public readonly string Id, Name;
        public SourceSpec() : this(SrcType.None, "", "") { }
        public SourceSpec(SrcType type, string id, string name) { Type = type; Id = id ?? ""; Name = name ?? ""; }
        /// <summary>
        /// Two specs are the same source when type and id match; the display name does not count.
        /// </summary>
        public bool Same(SourceSpec o) { return o != null && o.Type == Type && o.Id == Id; }
    }

    class DevInfo {                             // satu endpoint audio aktif
        public string Id = "", Name = "", Adapter = "";
        public bool Virtual, IsDefault;
    }

    class AppInfo {                             // aplikasi yang punya sesi audio
        public string Proc = "", Title = "";   // Proc = nama proses tanpa .exe
        public bool Active;                     // sedang memutar suara
    }

    // Kabel audio virtual (VB-CABLE, VoiceMeeter, ...) dipakai sebagai "virtual mic" di aplikasi chat.
    static class VirtualMic {
        static readonly string[] VirtualWords = { "vb-audio", "voicemeeter", "virtual cable", "virtual audio", "cable input", "cable output" };
        static readonly string[] VoiceApps = { "discord", "zoom", "teams", "ms-teams", "skype", "slack", "whatsapp", "telegram", "mumble", "ts3client", "teamspeak", "webex", "ciscocollabhost", "lync", "signal", "viber" };

        public static bool IsVirtual(string nameOrAdapter) {
            if (string.IsNullOrEmpty(nameOrAdapter)) return false;
            string s = nameOrAdapter.ToLowerInvariant();
            foreach (string w in VirtualWords) if (s.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// The recording endpoint on the same adapter as the virtual playback endpoint renderId;
        /// where the adapter has several, the one named like GuessMicName wins. "" when none.
        /// </summary>
        public static string MicFor(string renderId, List<DevInfo> renDevs, List<DevInfo> capDevs) {
            DevInfo r = renDevs.Find(d => d.Id == renderId);
            if (r == null || r.Adapter.Length == 0) return "";
            string guess = GuessMicName(r.Name), found = "";
            foreach (DevInfo c in capDevs)
                if (c.Adapter == r.Adapter) {
                    if (c.Name == guess) return c.Name;
                    if (found.Length == 0) found = c.Name;
                }
            return found;
        }

        // "CABLE Input (VB-Audio Virtual Cable)" -> "CABLE Output (VB-Audio Virtual Cable)"
        public static string GuessMicName(string renderName) {
            if (string.IsNullOrEmpty(renderName)) return "";
            int i = renderName.IndexOf("Input", StringComparison.OrdinalIgnoreCase);
            return i < 0 ? renderName : renderName.Substring(0, i) + "Output" + renderName.Substring(i + 5);
        }

        /// <summary>
        /// Voice-chat apps: their sound sent back into the virtual mic is heard by the other side
        /// as an echo of itself.
        /// </summary>
        public static bool IsVoiceApp(string procName) {
            if (string.IsNullOrEmpty(procName)) return false;
            string s = procName.ToLowerInvariant();
            foreach (string w in VoiceApps) if (s.StartsWith(w)) return true;
            return false;
        }
    }
}
