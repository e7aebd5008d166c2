using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/* The update. A manifest lists every file with a hash; the client compares its files
   against filelist.txt and downloads only what differs. The channel is https and every
   download is checked against the manifest's hash before it is used. */

static class Config
{
    public static readonly string Site = Environment.GetEnvironmentVariable("PATCH_SITE") ?? "https://patch.example";
}

class Remote
{
    public string Version = "";
    public string Zip = "", ZipSha = "";
    public long ZipSize;
    public string LauncherSha = "";
    public long LauncherSize;
    public Dictionary<string, string[]> Files = new Dictionary<string, string[]>(); // name -> size, sha
}

class Patcher
{
    const string LIST = "filelist.txt", GAME = "client.bin.exe";
    public string Root;                                    // install folder, set before Run()
    public Action<string> Say = _ => { };
    public Action<double, double> Bars = (a, b) => { };     // this file, whole install; 0..1
    public volatile bool Restarting;

    public static string Self { get { return Assembly.GetExecutingAssembly().Location; } }
    public bool Installed
    { get { return File.Exists(Path.Combine(Root, GAME)) && File.Exists(Path.Combine(Root, LIST)); } }

    static HttpWebRequest Open(string url, long from)
    {
        var r = (HttpWebRequest)WebRequest.Create(url);
        r.Timeout = 30000; r.ReadWriteTimeout = 60000;
        r.UserAgent = "YiWMO";
        if (from > 0) r.AddRange(from);
        return r;
    }

    public static string Sha(string path)
    {
        using (var f = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(f).Select(b => b.ToString("x2")));
    }

    /* tab separated so nobody needs a json parser on the client */
    static Remote Parse(string text)
    {
        var m = new Remote();
        foreach (string line in text.Split('\n'))
        {
            string[] f = line.TrimEnd('\r').Split('\t');
            if (f[0] == "version") m.Version = f[1];
            else if (f[0] == "zip") { m.Zip = f[1]; m.ZipSize = long.Parse(f[2]); m.ZipSha = f[3]; }
            else if (f[0] == "launcher") { m.LauncherSize = long.Parse(f[1]); m.LauncherSha = f[2]; }
            else if (f[0] == "file") m.Files[f[3]] = new[] { f[1], f[2] };
        }
        return m;
    }

    Remote Fetch()
    {
        using (WebResponse r = Open(Config.Site + "/patch/manifest.txt", 0).GetResponse())
        using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
        {
            Remote m = Parse(s.ReadToEnd());
            if (m.Version == "") throw new Exception("bad manifest");
            return m;
        }
    }

    /* Resumes a broken transfer, retries four times */
    void Download(string url, string path, long size, Action<long> progress)
    {
        long have = File.Exists(path) ? new FileInfo(path).Length : 0;
        // A partial file as long as the expected size or longer cannot be resumed, so it is
        // dropped and fetched again from zero; a size of 0 means unknown and always resumes.
        if (have >= size && size > 0) { File.Delete(path); have = 0; }

        for (int tries = 0; ; tries++)
        {
            try
            {
                using (var r = (HttpWebResponse)Open(url, have).GetResponse())
                using (Stream from = r.GetResponseStream())
                using (var to = new FileStream(path,
                       have > 0 && r.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create))
                {
                    // The server may ignore the range and answer 200 with the whole file; then the
                    // stream was opened with Create, so the count restarts from zero.
                    if (to.Position == 0) have = 0;
                    var buf = new byte[65536];
                    for (int n; (n = from.Read(buf, 0, buf.Length)) > 0; )
                    { to.Write(buf, 0, n); have += n; progress(have); }
                }
                return;
            }
            catch (Exception x) when (x is WebException || x is IOException)
            {
                // A dropped or stalled transfer can fail as either. Five tries in all, two seconds
                // apart; the fifth failure reaches the caller.
                if (tries >= 4) throw;
                Thread.Sleep(2000);
                // After a failure the file on disk is the truth, so the next try asks for the
                // range starting at its actual length.
                have = File.Exists(path) ? new FileInfo(path).Length : 0;
            }
        }
    }

    void Install(Remote m)
    {
        string part = Path.Combine(Root, "client.zip.part");

        Say("正在下載遊戲…");   // Downloading the game
        // The download fills the first 80% of the whole-install bar and extraction fills the
        // remaining 20%.
        Download(Config.Site + "/download/" + m.Zip, part, m.ZipSize, n => Bars((double)n / m.ZipSize, 0.8 * n / m.ZipSize));

        Say("正在檢查檔案…");   // Checking the files
        if (Sha(part) != m.ZipSha) { File.Delete(part); throw new Exception("下載的檔案不完整，請再試一次。"); }

        Say("正在安裝…");       // Installing
        string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (ZipArchive zip = ZipFile.OpenRead(part))
        {
            int done = 0, all = zip.Entries.Count;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                // An entry without a slash keeps its whole name, since IndexOf gives -1 and
                // Substring(0) is the full string.
                string name = e.FullName.Substring(e.FullName.IndexOf('/') + 1); // the zip holds one top folder; drop it
                string to = Path.GetFullPath(Path.Combine(root, name));
                // Checked before anything is written, so an entry whose path climbs out of the
                // install folder stops the whole install.
                if (!to.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("bad archive");
                // The top folder entry itself strips down to an empty name and has nothing to
                // extract.
                if (name == "") continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (e.Name == "") continue;   // a folder's own entry: the folder is made above
                e.ExtractToFile(to, true);
                Bars(1.0 * ++done / all, 0.8 + 0.2 * done / all);
            }
        }
        File.Delete(part);
    }

    /* the full path of a listed file, or null if the name leads out of the install folder */
    string Inside(string name)
    {
        // The separator is trimmed and added once so a root given with or without a trailing slash
        // matches the same way.
        string root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string to = Path.GetFullPath(Path.Combine(root, name));
        return to.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? to : null;
    }

    Dictionary<string, string> Local()
    {
        var have = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(Path.Combine(Root, LIST), Encoding.UTF8))
        {
            string[] f = line.Split('\t');
            // Only the sha is kept; sizes are taken from the manifest again when the list is
            // saved.
            if (f.Length == 4 && f[0] == "file") have[f[3]] = f[2];
        }
        return have;
    }

    /* written even when an update fails part way, so it still says which files were done */
    void Save(Dictionary<string, string> have, Remote m)
    {
        // A file no longer in the manifest is written with size 0.
        var lines = have.Select(k => "file\t" + (m.Files.ContainsKey(k.Key) ? m.Files[k.Key][0] : "0") + "\t" + k.Value + "\t" + k.Key);
        File.WriteAllLines(Path.Combine(Root, LIST), lines, new UTF8Encoding(false));
    }

    void Update(Remote m)
    {
        Dictionary<string, string> have = Local();
        // A file is fetched when it is not listed, its listed sha differs, or it is missing on
        // disk even though listed.
        var todo = m.Files.Where(f => !have.ContainsKey(f.Key) || have[f.Key] != f.Value[1]
                                      || !File.Exists(Path.Combine(Root, f.Key))).ToList();
        var gone = have.Keys.Where(k => !m.Files.ContainsKey(k)).ToList();
        // At least 1 so the whole-install fraction never divides by zero when nothing is to be
        // fetched.
        long all = Math.Max(1, todo.Sum(f => long.Parse(f.Value[0])));
        long done = 0;

        try
        {
            int n = 0;
            foreach (KeyValuePair<string, string[]> f in todo)
            {
                Say("正在更新 " + (++n) + " / " + todo.Count);
                string path = Inside(f.Key);
                if (path == null) throw new Exception("bad manifest");
                string part = path + ".new";
                long size = long.Parse(f.Value[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A leftover .new from an earlier run is removed so Download never resumes onto
                // bytes of another version.
                if (File.Exists(part)) File.Delete(part);

                // The bytes of earlier files are carried in so the whole bar keeps growing, e.g.
                // 300 done of 1000 plus 100 of this file gives 0.4.
                long start = done;
                Download(Config.Site + "/patch/files/" + f.Value[1], part, size, x => Bars((double)x / Math.Max(1, size), (double)(start + x) / all));
                if (Sha(part) != f.Value[1])
                {
                    File.Delete(part);
                    throw new Exception("更新檔不完整，請再試一次。"); // Part of the update is missing, please try again.
                }
                File.Copy(part, path, true);   // never download over the live file
                File.Delete(part);
                // Marked done only after the copy, so a failure leaves this file to be fetched
                // again next time.
                have[f.Key] = f.Value[1];
                done += size;
            }
            foreach (string k in gone)   // no longer shipped
            {
                string path = Inside(k);
                if (path != null) File.Delete(path);
                have.Remove(k);
            }
        }
        finally { Save(have, m); }
    }

    /* The launcher cannot replace itself while running; start the new one and quit */
    void UpdateSelf(Remote m)
    {
        // An empty launcher sha in the manifest turns self update off.
        if (m.LauncherSha == "" || Sha(Self) == m.LauncherSha) return;

        Say("正在更新登入器…");
        string part = Self + ".new", old = Self + ".old";
        if (File.Exists(part)) File.Delete(part);
        Download(Config.Site + "/patch/files/" + m.LauncherSha, part, m.LauncherSize, n => { });
        // A bad download leaves the running launcher as it is and the update carries on.
        if (Sha(part) != m.LauncherSha) { File.Delete(part); return; }  // try again next time

        if (File.Exists(old)) File.Delete(old);
        // The old file is kept under .old until the next start deletes it.
        File.Move(Self, old);                 // a running exe can be renamed, not deleted
        File.Move(part, Self);
        // Run checks this flag and stops before touching the game, so the new launcher does the
        // update.
        Restarting = true;

        // the new exe gets the same arguments and working folder as this one, so a relative folder
        // names the same place; trailing backslashes are doubled so that one before the closing
        // quote does not escape it, as in "D:\"
        Process.Start(new ProcessStartInfo(Self, string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + a.Substring(a.TrimEnd('\\').Length) + "\"")))
                                { WorkingDirectory = Environment.CurrentDirectory });
    }

    public void Run()
    {
        Say("正在檢查更新…");
        Directory.CreateDirectory(Root);

        Remote m = Fetch();
        UpdateSelf(m);
        // The new launcher has been started and will run the update itself.
        if (Restarting) return;

        // A fresh folder gets the full zip first; Update then fetches whatever changed since the
        // zip was built.
        if (!Installed) Install(m);
        Update(m);
        Bars(1, 1);
    }

    public void Play()
    {
        Process.Start(new ProcessStartInfo(Path.Combine(Root, GAME)) { WorkingDirectory = Root });
    }
}
