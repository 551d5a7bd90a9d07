/*
 * Parses command-line switches, then either runs a headless self-test of Engine.Clean on a
 * throwaway temp folder and exits with its result code, or starts the Windows Forms UI. StartTab
 * records the requested starting tab.
 */
using System;
using System.Windows.Forms;

namespace TormeTor {
    static class Program {
        public static int StartTab = 0; // 0=清理 1=大文件
        [STAThread]
        static void Main(string[] args) {
            bool selftest = false;
            foreach (string arg in args) {
                // Unrecognized arguments are ignored, so StartTab stays 0 unless one of these
                // switches appears.
                if (arg == "--tab=big" || arg == "--big") StartTab = 1;
                if (arg == "--selftest") selftest = true;
            }
            // The self-test exits before visual styles or any form are set up.
            if (selftest) { Environment.Exit(SelfTest()); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        static int SelfTest() {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renleto-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // The expected total is the three file sizes summed: 1024 + 2048 + 5120 = 8192.
            long expect = 8192; int rc = 1;
            string msg;
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "sub"));
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "a.tmp"), new byte[1024]);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "b.tmp"), new byte[2048]);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "sub", "c.tmp"), new byte[5120]);
                Cat c = new Cat(); c.Id = "selftest"; c.Name = "selftest"; c.Paths = new[] { dir }; c.Recursive = true;
                int d, f; long got = Engine.Clean(c, out d, out f);
                // This passes only if the freed bytes match, three deletions are reported, and no
                // entries remain, so the empty sub folder must be removed too.
                bool ok = (got == expect) && (d == 3) && (System.IO.Directory.GetFileSystemEntries(dir).Length == 0);
                msg = string.Format("selftest ok={0} freed={1} expect={2} deleted={3} failed={4}", ok, got, expect, d, f);
                rc = ok ? 0 : 1;
            } catch (Exception ex) { msg = "selftest error: " + ex.Message; }
            // Cleanup runs whether or not the test passed.
            try { System.IO.Directory.Delete(dir, true); } catch { }
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "selftest.txt"), msg + Environment.NewLine); } catch { }
            Log.W(msg);
            return rc;
        }
    }
}
