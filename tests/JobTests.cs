/*
 * Exercises Engine and Sys against throwaway folders under the temp path. Each test makes a fresh
 * folder and points the environment variable a category reads (TEMP, LOCALAPPDATA or SystemDrive)
 * at it, so the category's paths land inside that folder. Files are written with exact byte
 * counts, so the sizes, counts and bytes freed that are reported can be checked against known
 * sums.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TormeTor;
using Xunit;

// The tests point the environment variables of the categories at made folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    static string MadeDir()
    {
        // The N-format Guid gives each call its own folder, so no test sees another test's files.
        string dir = Path.Combine(Path.GetTempPath(), "tormetor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string Put(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The array is zero-filled, so the file's length is exactly bytes, which the size asserts
        // rely on.
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    static Cat Category(string id, string variable, string dir)
    {
        // BuildCategories expands its variables when it is called, so setting the variable first
        // places the category's paths under dir.
        Environment.SetEnvironmentVariable(variable, dir);
        return Engine.BuildCategories().Single(c => c.Id == id);
    }

    [Fact]
    public void ScanGivesTheBytesOfTheFilesUnderTheCategory()
    {
        string dir = MadeDir();
        Put(Path.Combine(dir, "a.tmp"), 1000);
        Put(Path.Combine(dir, "sub", "b.tmp"), 500);
        var c = Category("temp", "TEMP", dir);
        Engine.Scan(c, Stopwatch.StartNew());
        // temp is recursive, so the nested file counts too: 1000 + 500 = 1500.
        Assert.Equal(1500, c.Size);
        Assert.Equal(0, c.Denied);
        Assert.True(c.Scanned);
    }

    [Fact]
    public void CleanDeletesTheFilesAndEmptiedSubfoldersAndKeepsTheListedFolder()
    {
        string dir = MadeDir();
        Put(Path.Combine(dir, "a.tmp"), 1000);
        Put(Path.Combine(dir, "sub", "deeper", "b.tmp"), 500);
        int deleted, failed;
        long freed = Engine.Clean(Category("temp", "TEMP", dir), out deleted, out failed);
        Assert.Equal(1500, freed);
        // Both files go, 1000 + 500 bytes; Prune then removes deeper and sub, leaving dir present
        // and empty.
        Assert.Equal(2, deleted);
        Assert.Equal(0, failed);
        Assert.True(Directory.Exists(dir));
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void NonRecursiveCategoryLeavesItsSubfoldersAlone()
    {
        string local = MadeDir();
        string explorer = Path.Combine(local, "Microsoft", "Windows", "Explorer");
        Put(Path.Combine(explorer, "thumbcache_96.db"), 300);
        string kept = Put(Path.Combine(explorer, "sub", "keep.db"), 700);
        var c = Category("thumb", "LOCALAPPDATA", local);
        Engine.Scan(c, Stopwatch.StartNew());
        // thumb is not recursive, so only the 300-byte top file counts and the 700 bytes in sub
        // are skipped.
        Assert.Equal(300, c.Size);
        int deleted, failed;
        Assert.Equal(300, Engine.Clean(c, out deleted, out failed));
        Assert.True(File.Exists(kept));
        Assert.Single(Directory.GetFiles(explorer, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void SpecialCategoryRunsItsCommandAndCountsTheFilesItRemoved()
    {
        string drive = MadeDir();
        Put(Path.Combine(drive, "hiberfil.sys"), 4096);
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        // Puts the stubs folder ahead of the rest of PATH for the command Clean starts; the
        // asserts pass only if that command removes hiberfil.sys, so its 4096 bytes count as
        // freed.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        int deleted, failed;
        long freed = Engine.Clean(Category("hibernate", "SystemDrive", drive), out deleted, out failed);
        Assert.Equal(4096, freed);
        Assert.Equal(1, deleted);
        Assert.Equal(0, failed);
        Assert.False(File.Exists(Path.Combine(drive, "hiberfil.sys")));
    }

    [Fact]
    public void SelfTestOfTheBuiltExeExitsZero()
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TormeTor.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        // Under Mono the mono host is started with the quoted exe path before --selftest;
        // elsewhere the exe is started itself.
        var p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" --selftest" : "--selftest") { UseShellExecute = false });
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void FindLargeFilesListsThoseAboveTheThresholdLargestFirst()
    {
        string drive = MadeDir();
        const long MB = 1024 * 1024;
        // Sizes are 250, 300 and 199 MB; the threshold of 200 MB is 209715200 bytes, so c.zip
        // falls below it.
        foreach (var f in new[] { Tuple.Create("a.iso", 250 * MB), Tuple.Create(Path.Combine("sub", "b.vhd"), 300 * MB), Tuple.Create("c.zip", 199 * MB) })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(drive, f.Item1)));
            using (var s = new FileStream(Path.Combine(drive, f.Item1), FileMode.Create)) s.SetLength(f.Item2);
        }
        Environment.SetEnvironmentVariable("SystemDrive", drive);
        var found = Engine.FindLargeFiles(200, 40, new CancellationTokenSource());
        // Largest first: b.vhd at 300 MB comes before a.iso at 250 MB.
        Assert.Equal(new[] { Path.Combine(drive, "sub", "b.vhd"), Path.Combine(drive, "a.iso") }, found.Select(f => f.Path));
        Assert.Equal(new[] { 300 * MB, 250 * MB }, found.Select(f => f.Size));
        // With max 1 the two matches are cut to the largest one.
        Assert.Single(Engine.FindLargeFiles(200, 1, new CancellationTokenSource()));
        Directory.Delete(drive, true);
    }

    [Fact]
    public void ToRecycleBinRemovesAFileAndRefusesAMissingOne()
    {
        string file = Put(Path.Combine(MadeDir(), "big.iso"), 10);
        Assert.True(Sys.ToRecycleBin(file));
        Assert.False(File.Exists(file));
        // The file is gone now, so DeleteFile throws and ToRecycleBin returns false.
        Assert.False(Sys.ToRecycleBin(file));
    }
}
