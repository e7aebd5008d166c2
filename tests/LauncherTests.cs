using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// one display and fixed window coordinates: the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* Each test runs the built programs as a user does, `mono Launcher.exe ...`, on the display
   that the test command's xvfb-run gives, against the patch server stand-in on a free port. */
public class LauncherTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly List<Process> started = new List<Process>();   // held so that their output pipes stay open

    /* ends every process that names temp, the ones that the launcher started too */
    public void Dispose()
    {
        foreach (int pid in Running(temp)) try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        Directory.Delete(temp, true);
    }

    /* install.txt goes under temp/data, never the user's own */
    Process Mono(string exe, string args, string site = null)
    {
        var i = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = temp };
        i.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(temp, "data");
        if (site != null) i.EnvironmentVariables["PATCH_SITE"] = site;
        Process p = Process.Start(i);
        started.Add(p);
        return p;
    }

    static string FreeSite()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return "http://127.0.0.1:" + port;
    }

    string Serve(string release, string site = null, string launcher = null)
    {
        site = site ?? FreeSite();
        Process p = Mono(Path.Combine(Bin, "PatchServer.exe"), "\"" + release + "\" " + site.Split(':').Last() + (launcher != null ? " \"" + launcher + "\"" : ""));
        p.StandardOutput.ReadLine();   // "serving ...", once it listens
        return site;
    }

    string Release()
    {
        string r = Directory.CreateDirectory(Path.Combine(temp, "release", "data")).Parent.FullName;
        File.Copy(Path.Combine(Bin, "client.bin.exe"), Path.Combine(r, "client.bin.exe"));
        File.WriteAllText(Path.Combine(r, "data", "a.txt"), "first");
        File.WriteAllText(Path.Combine(r, "b.txt"), "second");
        return r;
    }

    /* changes a file, adds one and removes one */
    static void Change(string release)
    {
        File.WriteAllText(Path.Combine(release, "b.txt"), "second, changed");
        File.WriteAllText(Path.Combine(release, "data", "c.txt"), "third");
        File.Delete(Path.Combine(release, "data", "a.txt"));
    }

    string Launcher(string folder)
    {
        string exe = Path.Combine(Directory.CreateDirectory(folder).FullName, "Launcher.exe");
        File.Copy(Path.Combine(Bin, "Launcher.exe"), exe);
        return exe;
    }

    string Auto(string exe, string folder, string site, int code)
    {
        Process p = Mono(exe, "--auto \"" + folder + "\"", site);
        string said = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        Assert.True(code == p.ExitCode, said);
        return said;
    }

    static string Sha(byte[] data)
    {
        using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    /* the folder holds the release's files and a filelist.txt of exactly them */
    static void Same(string release, string folder)
    {
        var names = Directory.GetFiles(release, "*", SearchOption.AllDirectories).Select(f => f.Substring(release.Length + 1)).OrderBy(n => n);
        Assert.Equal(names.Select(n => { byte[] b = File.ReadAllBytes(Path.Combine(release, n)); return "file\t" + b.Length + "\t" + Sha(b) + "\t" + n; }),
                     File.ReadAllLines(Path.Combine(folder, "filelist.txt")).OrderBy(l => l.Split('\t')[3]));
        foreach (string n in names) Assert.Equal(File.ReadAllBytes(Path.Combine(release, n)), File.ReadAllBytes(Path.Combine(folder, n)));
    }

    /* presses a button of the one window on the display, at window coordinates */
    static void Press(int x, int y)
    {
        var find = Process.Start(new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name .") { UseShellExecute = false, RedirectStandardOutput = true });
        string id = find.StandardOutput.ReadLine();
        find.WaitForExit();
        Thread.Sleep(1000);   // painted and taking input
        Process.Start("xdotool", "mousemove --window " + id + " " + (x + 10) + " " + (y + 10) + " click 1").WaitForExit();
    }

    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(200);
        Assert.True(done());
    }

    static List<int> Running(string text)
    {
        var pids = new List<int>();
        foreach (string d in Directory.GetDirectories("/proc"))
            try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(text)) pids.Add(int.Parse(Path.GetFileName(d))); }
            catch (Exception) { }
        return pids;
    }

    [Fact]
    public void DrawSavesTheWindowWithItsButtons()
    {
        string png = Path.Combine(temp, "out.png");
        Process p = Mono(Path.Combine(Bin, "Launcher.exe"), "--draw \"" + png + "\"");
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);

        Assembly art = Assembly.LoadFrom(Path.Combine(Bin, "Launcher.exe"));
        using (var drawn = new Bitmap(png))
        using (var back = new Bitmap(art.GetManifestResourceStream("patch.png")))
        {
            Assert.Equal(back.Size, drawn.Size);
            for (int i = 0; i < 4; i++)
                using (var n = new Bitmap(art.GetManifestResourceStream("patchicon0" + (i + 1) + "_n.png")))
                    Assert.Equal(n.GetPixel(5, 5).ToArgb(), drawn.GetPixel(new[] { 314, 411, 513, 614 }[i] + 5, 315 + 5).ToArgb());
        }
    }

    [Fact]
    public void AutoInstallsAFreshFolderThenUpdatesIt()
    {
        string release = Release(), game = Path.Combine(temp, "game"), site = Serve(release);

        // a trailing separator names the same folder
        Assert.Contains("正在安裝…", Auto(Path.Combine(Bin, "Launcher.exe"), game + Path.DirectorySeparatorChar, site, 0));
        Same(release, game);
        Assert.False(File.Exists(Path.Combine(game, "client.zip.part")));

        Change(release);
        Assert.Contains("正在更新 2 / 2", Auto(Path.Combine(Bin, "Launcher.exe"), game, site, 0));
        Same(release, game);
        Assert.False(File.Exists(Path.Combine(game, "data", "a.txt")));
    }

    [Fact]
    public void AutoReplacesTheLauncherAndRestartsItWithTheSameArguments()
    {
        string exe = Launcher(Path.Combine(temp, "launcher")), offered = Path.Combine(temp, "offered.exe");
        File.Copy(exe, offered);
        File.AppendAllText(offered, "another build");
        string release = Release(), site = Serve(release, null, offered);

        // the restarted launcher writes to the same output, so this reads until it is done too;
        // the folder's trailing backslash, as in D:\ on Windows, must survive the restart's quoting
        string said = Auto(exe, "game\\\\", site, 0);   // game\ once this command line is read
        Assert.Contains("正在更新登入器…", said);
        Assert.Equal(File.ReadAllBytes(offered), File.ReadAllBytes(exe));
        Assert.False(File.Exists(exe + ".old"));          // the new launcher's start deleted it
        Same(release, Path.Combine(temp, "game\\"));        // game\ in the same working folder
    }

    [Fact]
    public void AutoWithoutAServerSaysWhyAndExits1()
    {
        string said = Auto(Path.Combine(Bin, "Launcher.exe"), Path.Combine(temp, "game"), FreeSite(), 1);
        Assert.Contains("正在檢查更新…", said);
        Assert.Contains("Error", said);
        Assert.False(File.Exists(Path.Combine(temp, "game", "filelist.txt")));
    }

    [Fact]
    public void StartUpdatesTheGameStartsItAndCloses()
    {
        string release = Release(), game = Path.Combine(temp, "game"), exe = Launcher(game), site = FreeSite();
        Auto(exe, game, Serve(release), 0);
        Change(release);

        // no server at the first press: the window stays and Start can be pressed again
        Process win = Mono(exe, "", site);
        Press(513, 315);
        Thread.Sleep(3000);
        Assert.False(win.HasExited);

        Serve(release, site);
        Press(513, 315);
        Assert.True(win.WaitForExit(60000));
        Same(release, game);
        Until(() => File.Exists(Path.Combine(game, "started.txt")));
    }

    [Fact]
    public void StartedElsewhereStartsTheRememberedCopy()
    {
        string game = Path.Combine(temp, "game"), installed = Launcher(game);
        File.WriteAllText(Path.Combine(game, "client.bin.exe"), "");
        File.WriteAllText(Path.Combine(game, "filelist.txt"), "");
        // Win's own place for install.txt, moved from this user's LocalApplicationData to temp/data
        string remember = (string)Assembly.LoadFrom(Path.Combine(Bin, "Launcher.exe")).GetType("Win")
            .GetProperty("RememberFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        remember = Path.Combine(temp, "data", remember.Substring(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(remember));
        File.WriteAllText(remember, installed);

        Process p = Mono(Launcher(Path.Combine(temp, "elsewhere")), "");
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        Until(() => Running(installed).Any());

        Press(614, 315);   // quit closes the copy's window
        Until(() => !Running(installed).Any());
    }
}
