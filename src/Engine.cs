using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TormeTor
{
    public static class Engine
    {
        public static List<Cat> BuildCategories()
        {
            string temp = Env("%TEMP%"), win = Env("%WINDIR%"), local = Env("%LOCALAPPDATA%"), root = Root();
            return new List<Cat>
            {
                new Cat { Id = "temp", Name = "用户临时文件", Desc = "程序运行时留下的临时文件，删了不影响使用", Badge = "安全",
                    Level = 0, Selected = true, Recursive = true, Paths = new[] { temp } },
                new Cat { Id = "wintemp", Name = "Windows 临时文件", Desc = "系统和安装程序留下的临时文件", Badge = "安全",
                    Level = 0, Selected = true, Recursive = true, NeedAdmin = true, Paths = new[] { Path.Combine(win, "Temp") } },
                new Cat { Id = "browser", Name = "浏览器缓存", Desc = "Chrome、Edge 的网页缓存，建议先关闭浏览器", Badge = "安全",
                    Level = 0, Selected = true, Recursive = true, Paths = new[] {
                        Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"),
                        Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache") } },
                new Cat { Id = "thumb", Name = "缩略图缓存", Desc = "图片和视频的缩略图，需要时会自动重建", Badge = "安全",
                    Level = 0, Selected = true, Paths = new[] { Path.Combine(local, "Microsoft", "Windows", "Explorer") } },
                new Cat { Id = "update", Name = "Windows 更新残留", Desc = "已经装好的更新留下的下载包", Badge = "较安全",
                    Level = 1, Selected = true, Recursive = true, NeedAdmin = true, Paths = new[] { Path.Combine(win, "SoftwareDistribution", "Download") } },
                new Cat { Id = "recycle", Name = "回收站", Desc = "清空后不可恢复，请先确认里面没有要留的东西", Badge = "需确认",
                    Level = 1, Recursive = true, Paths = new[] { Path.Combine(root, "$Recycle.Bin") } },
                new Cat { Id = "hibernate", Name = "休眠文件", Desc = "关闭休眠，删除 hiberfil.sys（可用 powercfg -h on 恢复）", Badge = "谨慎",
                    Level = 2, NeedAdmin = true, Special = "powercfg -h off", Paths = new[] { Path.Combine(root, "hiberfil.sys") } },
            };
        }

        /// <summary>
        /// Fills in the bytes of the category's files and how many of them or their folders could
        /// not be read. It runs on the scan thread, so it never throws.
        /// </summary>
        public static void Scan(Cat c, Stopwatch sw)
        {
            long size = 0;
            c.Denied = Each(c, f => size += f.Length);
            c.Size = size;
            c.Scanned = true;
            Log.W(string.Format("scan {0}: size={1} denied={2} t={3}ms", c.Id, c.Size, c.Denied, sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Deletes the files that Scan counts, then the subfolders left empty (never a listed path
        /// itself), and returns the bytes actually freed. A Special category runs its command
        /// instead, and its files that are gone afterwards count as deleted.
        /// </summary>
        public static long Clean(Cat c, out int deleted, out int failed)
        {
            long freed = 0; int del = 0, fail = 0;
            try
            {
                if (c.Special != null)
                {
                    var before = new Dictionary<string, long>();
                    Each(c, f => before[f.FullName] = f.Length);
                    try
                    {
                        string[] cmd = c.Special.Split(new[] { ' ' }, 2);
                        using (var p = Process.Start(new ProcessStartInfo(cmd[0], cmd.Length > 1 ? cmd[1] : "") { UseShellExecute = false, CreateNoWindow = true }))
                            p.WaitForExit();
                    }
                    catch { }
                    foreach (var kv in before)
                        if (File.Exists(kv.Key)) fail++; else { del++; freed += kv.Value; }
                }
                else
                {
                    Each(c, f =>
                    {
                        long n = f.Length;
                        try { f.Delete(); del++; freed += n; } catch { fail++; }
                    });
                    if (c.Recursive)
                        foreach (string p in c.Paths ?? new string[0])
                            if (Directory.Exists(p)) Prune(new DirectoryInfo(p));
                }
            }
            catch { }
            deleted = del; failed = fail;
            return freed;
        }

        /// <summary>
        /// The files of at least minMB MB on the system drive, largest first, at most max of them.
        /// It runs on a worker thread, so it never throws, and it stops when cts is cancelled.
        /// </summary>
        public static List<LargeFile> FindLargeFiles(int minMB, int max, CancellationTokenSource cts)
        {
            var list = new List<LargeFile>();
            long min = minMB * 1024L * 1024;
            try { Walk(new DirectoryInfo(Root()), true, f => { if (f.Length >= min) list.Add(new LargeFile { Path = f.FullName, Size = f.Length }); }, cts); }
            catch { }
            list.Sort((a, b) => b.Size.CompareTo(a.Size));
            if (list.Count > max) list.RemoveRange(max, list.Count - max);
            return list;
        }

        static string Env(string s) { return Environment.ExpandEnvironmentVariables(s); }

        // Path.Combine("C:", x) is relative to the drive's current folder, so the root keeps its separator.
        static string Root() { return Env("%SystemDrive%") + Path.DirectorySeparatorChar; }

        /// <summary>
        /// Calls onFile for each file of the category's paths (each a folder or a single file) and
        /// returns how many files or folders could not be read. A missing path adds nothing.
        /// </summary>
        static int Each(Cat c, Action<FileInfo> onFile)
        {
            int denied = 0;
            foreach (string p in c.Paths ?? new string[0])
            {
                if (File.Exists(p)) { try { onFile(new FileInfo(p)); } catch { denied++; } }
                else if (Directory.Exists(p)) denied += Walk(new DirectoryInfo(p), c.Recursive, onFile, null);
            }
            return denied;
        }

        /// <summary>
        /// Calls onFile for each file in dir, and in its subfolders when recursive, passing over
        /// reparse points so a junction never loops; returns how many files or folders failed.
        /// </summary>
        static int Walk(DirectoryInfo dir, bool recursive, Action<FileInfo> onFile, CancellationTokenSource cts)
        {
            int denied = 0;
            var todo = new Stack<DirectoryInfo>();
            todo.Push(dir);
            while (todo.Count > 0 && (cts == null || !cts.IsCancellationRequested))
            {
                var d = todo.Pop();
                try
                {
                    foreach (var f in d.GetFiles())
                        try { onFile(f); } catch { denied++; }
                    if (recursive)
                        foreach (var s in d.GetDirectories())
                            if ((s.Attributes & FileAttributes.ReparsePoint) == 0) todo.Push(s);
                }
                catch { denied++; }
            }
            return denied;
        }

        /// <summary>Removes the subfolders of d that are left empty, deepest first; d itself stays.</summary>
        static void Prune(DirectoryInfo d)
        {
            try
            {
                foreach (var s in d.GetDirectories())
                    if ((s.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        Prune(s);
                        try { s.Delete(); } catch { }
                    }
            }
            catch { }
        }
    }
}
