using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace TormeTor
{
    public static class Sys
    {
        public static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>
        /// Starts this exe again elevated and closes this instance. When the start is refused
        /// (UAC declined), this window stays open.
        /// </summary>
        public static void RestartAsAdmin()
        {
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { Verb = "runas", UseShellExecute = true });
                Application.Exit();
            }
            catch { }
        }

        public static bool ToRecycleBin(string path)
        {
            try
            {
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                return true;
            }
            catch { return false; }
        }
    }
}
