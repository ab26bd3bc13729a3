using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace TelviRia {
    static class Program {
        // TelviRia.exe                                   mixer live
        // TelviRia.exe --demo [PAGE] [--custom] [--snapshot FILE.png [W H]]
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 0 || args[0] != "--demo") { Application.Run(new MixerForm(true)); return; }
            int i = 1, page = 0;
            if (i < args.Length && int.TryParse(args[i], out page)) i++;
            bool custom = i < args.Length && args[i] == "--custom";
            if (custom) i++;
            MixerForm f = new MixerForm(false);
            f.SetupDemo(custom, page);
            if (i + 1 < args.Length && args[i] == "--snapshot") {
                int w = 1400, h = 930;
                if (i + 3 < args.Length) { w = int.Parse(args[i + 2]); h = int.Parse(args[i + 3]); }
                using (Bitmap b = f.Snapshot(w, h)) b.Save(args[i + 1], ImageFormat.Png);
                return;
            }
            Application.Run(f);
        }
    }
}
