using System;
using System.IO;
using System.Windows.Forms;

namespace TormeTor
{
    public static class Log
    {
        /// <summary>The "logs" folder beside the exe, which "打开日志" opens.</summary>
        public static readonly string Dir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "logs");
        static readonly object _lock = new object();

        /// <summary>
        /// Appends one timestamped line to today's log. It is called from worker threads, so the
        /// lock keeps lines whole, and a failure to write is swallowed.
        /// </summary>
        public static void W(string msg)
        {
            lock (_lock)
            {
                try
                {
                    DateTime now = DateTime.Now;
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path.Combine(Dir, now.ToString("yyyy-MM-dd") + ".log"),
                        now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
                }
                catch { }
            }
        }
    }
}
