using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/* One borderless window drawn from the embedded bitmaps */

class Win : Form
{
    // the PNGs were cut from a layout with a #898989 background; that one colour is the
    // transparent part.
    static readonly Color Key = Color.FromArgb(0x89, 0x89, 0x89);

    static Image Art(string name)
    {
        return Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream(name));
    }

    class Button2
    {
        public Rectangle Box;
        public Image Normal, Over, Down;
        public Action Click;
    }

    void Add(int x, int y, string icon, Action click)
    {
        Image n = Art(icon + "_n.png");
        buttons.Add(new Button2
        {
            Box = new Rectangle(x, y, n.Width, n.Height),
            Normal = n, Over = Art(icon + "_d.png"), Down = Art(icon + "_h.png"),
            Click = click
        });
    }

    readonly List<Button2> buttons = new List<Button2>();
    readonly Image back = Art("patch.png");
    readonly Font font = new Font("Microsoft JhengHei", 11);
    readonly Patcher patcher = new Patcher();

    Button2 over, down;
    string status = "按「開始遊戲」";   // Press Start to begin
    double fileBar, installBar;
    bool busy;
    Point drag;

    public Win()
    {
        Text = "忆。水浒";
        Icon = Icon.ExtractAssociatedIcon(Patcher.Self);
        FormBorderStyle = FormBorderStyle.None;     // patch.png is already the whole window
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = back.Size;
        BackColor = Key;
        TransparencyKey = Key;                      // the key colour is see-through
        DoubleBuffered = true;

        /* the game goes next to the .exe */
        patcher.Root = Path.GetDirectoryName(Patcher.Self);
        // Say and Bars are called from the worker thread, so every change to the fields goes
        // through Ui.
        patcher.Say = s => Ui(() => status = s);
        patcher.Bars = (a, b) => Ui(() => { fileBar = a; installBar = b; });

        Add(314, 315, "patchicon01", () => Process.Start(Config.Site + "/"));               // web site
        Add(411, 315, "patchicon02", () => Process.Start(Config.Site + "/register"));        // account registration
        Add(513, 315, "patchicon03", Start);                                                 // play
        Add(614, 315, "patchicon04", Close);                                                 // quit

        if (!patcher.Installed) status = "尚未安裝遊戲，按「開始遊戲」選擇安裝位置";   // not installed yet
    }

    /* patch work runs off the UI thread; marshal back with BeginInvoke */
    void Ui(Action a)
    {
        // Before the handle exists BeginInvoke would throw, so early updates are dropped.
        if (IsHandleCreated) BeginInvoke(new MethodInvoker(() => { a(); Invalidate(); }));
    }

    bool Place()
    {
        /* already installed next to this exe */
        if (patcher.Installed) return true;

        // D:\Games is offered when a D: drive exists, otherwise C:\Games.
        string game = Directory.Exists("D:\\") ? "D:\\Games" : "C:\\Games";
        using (var pick = new FolderBrowserDialog
        {
            Description =
  "選擇安裝位置（將建立 YiWMO 資料夾）。C 槽也可以，例如 C:\\Games；請避開 Program Files 與 Windows 資料夾。"
        })
        {
            pick.SelectedPath = Directory.Exists(game) ? game : "";
            if (pick.ShowDialog(this) != DialogResult.OK) return false;

            game = Path.Combine(pick.SelectedPath, "YiWMO");
        }

        // Checked before creating the folder, so no folder is left behind in a place that needs
        // admin rights.
        if (Protected(game))
        {
            status = "Program Files 與 Windows 資料夾需要系統管理員權限，請改選其他位置，例如 C:\\Games";
            return false;
        }

        Directory.CreateDirectory(game);

        /* proves the folder is writable */
        string probe = Path.Combine(game, ".write-test");
        // Fails here with UnauthorizedAccessException, which Start turns into a message, before
        // any download begins.
        File.WriteAllText(probe, "");
        File.Delete(probe);

        // copy the launcher into the game folder
        string mine = Path.Combine(game, Path.GetFileName(Patcher.Self));
        // The launcher copy in the game folder becomes the one the shortcut and the remember file
        // point to.
        if (!string.Equals(mine, Patcher.Self, StringComparison.OrdinalIgnoreCase)) File.Copy(Patcher.Self, mine, true);
        patcher.Root = game;
        Remember(mine);
        Shortcut(mine);
        return true;
    }

    // the installed copy is kept in a small file in AppData, so a later run from
    // elsewhere finds it instead of installing again
    static string RememberFile
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "YiWMO", "install.txt");
        }
    }

    static void Remember(string exe)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RememberFile));
            File.WriteAllText(RememberFile, exe, new UTF8Encoding(false));
        }
        catch (Exception) { } // not writable; the copy is simply not remembered
    }

    /* The copy installed before, if it is another exe and still installed */
    public static string Remembered()
    {
        try
        {
            string p = File.ReadAllText(RememberFile, Encoding.UTF8).Trim();
            // Returns null when the remembered path is this exe, so it never starts itself in a
            // loop.
            return !string.Equals(p, Patcher.Self, StringComparison.OrdinalIgnoreCase)
                   && File.Exists(p) && new Patcher { Root = Path.GetDirectoryName(p) }.Installed ? p : null;
        }
        catch (Exception) { return null; }
    }

    // GetFolderPath() asks the OS rather than assuming C:\Program Files, which is wrong on
    // machines where Program Files lives on another drive and on 32 bit systems.
    static bool Protected(string folder)
    {
        string full = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        var places =
            new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.Windows
            }
            .Select(Environment.GetFolderPath)
            .Where(p => !string.IsNullOrEmpty(p));

        // The trailing separator stops a folder such as "C:\Program Files Games" matching
        // "C:\Program Files".
        return places.Any(r => full.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
    }

    // A desktop shortcut through the WScript.Shell COM object.
    static void Shortcut(string exe)
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "YiWMO.lnk"));
            link.TargetPath = exe;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.Save();
        }
        catch (Exception) { } // no shell service; the program is still usable by double click
    }

    void Start()
    {
        // Guards against a second press while a worker thread is still running.
        if (busy) return;

        try { if (!Place()) return; }
        catch (Exception e)
        {
            status = e is UnauthorizedAccessException
                ? "這個位置沒有寫入權限，請改選其他位置，例如 C:\\Games"
                : "無法安裝到這裡：" + e.Message;
            return;
        }

        busy = true;
        new Thread(() =>
        {
            try
            {
                patcher.Run();
                // Closes so the new launcher, already started, is the only one running.
                if (patcher.Restarting) { Ui(Close); return; }

                patcher.Say("正在啟動遊戲…");
                patcher.Play();
                Ui(Close);
            }
            catch (Exception e)
            {
                string why = e is WebException ? "無法連線到伺服器，請稍後再試。" : e.Message;  // can't reach
                // busy is cleared on the UI thread so the button can be pressed again.
                Ui(() => { status = why; busy = false; });
            }
        }) { IsBackground = true }.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.DrawImage(back, 0, 0, back.Width, back.Height);

        // _n normal, _d highlighted, _h pressed
        foreach (Button2 b in buttons)
            g.DrawImage(ReferenceEquals(b, down) ? b.Down : ReferenceEquals(b, over) ? b.Over : b.Normal, b.Box);

        using (var brush = new SolidBrush(Color.FromArgb(0x3C, 0x19, 0x0A)))
            g.DrawString(status, font, brush, new RectangleF(330, 120, 360, 170));

        using (var bar = new SolidBrush(Color.FromArgb(0xD6, 0x3C, 0x1E)))
        {
            g.FillRectangle(bar, 323, 359, (int)(355 * fileBar), 5);   // this file
            g.FillRectangle(bar, 323, 395, (int)(355 * installBar), 5);   // whole install
        }
    }

    Button2 At(Point p) { return buttons.FirstOrDefault(b => b.Box.Contains(p)); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Dragging only when the press did not start on a button, measured from where the press
        // began.
        if (e.Button == MouseButtons.Left && down == null)
            Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y);   // drag the window

        Button2 hit = At(e.Location);
        if (!ReferenceEquals(hit, over)) { over = hit; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e) { drag = e.Location; down = At(e.Location); Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        Button2 b = down; down = null; Invalidate();
        // A click counts only when release lands on the same button that was pressed.
        if (b != null && ReferenceEquals(b, At(e.Location))) b.Click();
    }
}
