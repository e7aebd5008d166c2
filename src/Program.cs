using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

/* Two modes: "--auto <folder>" updates that folder without a window; otherwise the window. */
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Set before any request, since the .NET Framework 4.5 default does not offer TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        // left behind by a self update; it cannot delete itself while it runs
        try { File.Delete(Patcher.Self + ".old"); } catch (Exception) { }

        if (args.Length == 2 && args[0] == "--auto")
        {
            // No window exists here, so Bars keeps its empty default.
            var p = new Patcher { Root = args[1] };
            try { p.Say = Console.WriteLine; p.Run(); return 0; }
            catch (Exception e) { Console.WriteLine(e.Message); return 1; }
        }

        Application.EnableVisualStyles();

        // --draw saves the view this build produces, so it can be looked at without a screen
        if (args.Length == 2 && args[0] == "--draw")
        {
            using (var w = new Win())
            using (var bmp = new Bitmap(w.Width, w.Height))
            {
                w.DrawToBitmap(bmp, new Rectangle(0, 0, w.Width, w.Height));
                bmp.Save(args[1]);
            }
            return 0;
        }

        /* The game is not next to this .exe: start the copy installed before rather than
           installing into another place. */
        if (!new Patcher { Root = Path.GetDirectoryName(Patcher.Self) }.Installed)
        {
            string old = Win.Remembered();
            if (old != null)
            {
                Process.Start(new ProcessStartInfo(old) { WorkingDirectory = Path.GetDirectoryName(old) });
                return 0;
            }
        }

        Application.Run(new Win());
        return 0;
    }
}
