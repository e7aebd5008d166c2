using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// one display and fixed window coordinates: the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/* Each test runs the built programs as a user does, `mono Launcher.exe ...`, on the display
   that the test command's xvfb-run gives. */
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
}
