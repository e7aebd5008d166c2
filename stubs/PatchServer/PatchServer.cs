/* A stand-in for the launcher's patch server, so the launcher can install and update here:
       PatchServer.exe <release folder> <port> [launcher.exe]
   On 127.0.0.1 it serves the manifest, the release as one zip and each file (the launcher too)
   by its sha256, all computed from the folder at each request; anything else is 404. */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

static class PatchServer
{
    static string release, launcher;

    static void Main(string[] args)
    {
        release = Path.GetFullPath(args[0]);
        launcher = args.Length > 2 ? Path.GetFullPath(args[2]) : null;
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        http.Start();
        Console.WriteLine("serving " + release + " on http://127.0.0.1:" + args[1]);
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            try { Answer(c.Request, c.Response); }
            catch (Exception e) { Console.WriteLine(e.Message); }
            finally { c.Response.Close(); }
        }
    }

    static string Sha(byte[] data)
    {
        using (var sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    /* relative name with '/' -> contents, read anew for each request */
    static SortedDictionary<string, byte[]> Files()
    {
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (string path in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
            files[path.Substring(release.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/')] = File.ReadAllBytes(path);
        return files;
    }

    static string Lines(SortedDictionary<string, byte[]> files)
    {
        return string.Concat(files.Select(f => "file\t" + f.Value.Length + "\t" + Sha(f.Value) + "\t" + f.Key + "\n"));
    }

    /* the release under one top folder, with its filelist.txt and, as zip tools write them, an
       entry for each file's folder; fixed entry times keep the bytes the same from the manifest
       to the download */
    static byte[] Zip(SortedDictionary<string, byte[]> files)
    {
        var mem = new MemoryStream();
        var time = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
        {
            foreach (string folder in new[] { "" }.Concat(files.Keys.Where(k => k.Contains('/')).Select(k => k.Substring(0, k.LastIndexOf('/') + 1))).Distinct())
                zip.CreateEntry("game/" + folder).LastWriteTime = time;
            foreach (var f in files.Concat(new[] { new KeyValuePair<string, byte[]>("filelist.txt", Encoding.UTF8.GetBytes(Lines(files))) }))
            {
                ZipArchiveEntry e = zip.CreateEntry("game/" + f.Key);
                e.LastWriteTime = time;
                using (Stream s = e.Open()) s.Write(f.Value, 0, f.Value.Length);
            }
        }
        return mem.ToArray();
    }

    static void Answer(HttpListenerRequest q, HttpListenerResponse r)
    {
        string path = q.Url.AbsolutePath;
        Console.WriteLine(q.HttpMethod + " " + path + " " + q.Headers["Range"]);
        SortedDictionary<string, byte[]> files = Files();
        byte[] body = null, self = launcher != null ? File.ReadAllBytes(launcher) : null;
        if (q.HttpMethod != "GET") { }
        else if (path == "/patch/manifest.txt")
        {
            byte[] zip = Zip(files);
            string sha = Sha(zip);
            string text = "version\t" + sha.Substring(0, 12) + "\nzip\tclient.zip\t" + zip.Length + "\t" + sha + "\n";
            if (self != null) text += "launcher\t" + self.Length + "\t" + Sha(self) + "\n";
            body = Encoding.UTF8.GetBytes(text + Lines(files));
        }
        else if (path == "/download/client.zip") body = Zip(files);
        else if (path.StartsWith("/patch/files/"))
            body = files.Values.Concat(self != null ? new[] { self } : new byte[0][]).FirstOrDefault(b => Sha(b) == path.Substring(13));

        if (body == null) { r.StatusCode = 404; return; }
        string range = q.Headers["Range"];
        long from = range != null && range.StartsWith("bytes=") && range.EndsWith("-") ? long.Parse(range.Substring(6, range.Length - 7)) : 0;
        if (from > 0 && from < body.Length)
        {
            r.StatusCode = 206;
            r.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
        }
        else from = 0;
        r.ContentLength64 = body.Length - from;
        r.OutputStream.Write(body, (int)from, body.Length - (int)from);
    }
}
