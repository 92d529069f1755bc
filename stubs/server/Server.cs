// Stand-in for the game's download server. Serves one folder on 127.0.0.1:
//   GET /win/manifest   the folder's files as {"version","files":[{"p","s","h","z"}]}, taken when it starts
//   GET /win/f/<sha256> that file gzipped, read from disk at the time of the request
// Anything else is 404. Usage: ElsewildServer.exe FOLDER PORT VERSION
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Builds the manifest once at start, hashing files in ordinal path order and keeping only the last
/// path for a repeated hash, then answers every request in one loop on the main thread.
/// </summary>
static class Server
{
    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]);
        var paths = new Dictionary<string, string>();
        var files = new List<Dictionary<string, object>>();
        foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
        {
            string hash;
            using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
                hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            paths[hash] = path;
            files.Add(new Dictionary<string, object> { { "p", path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                { "s", new FileInfo(path).Length }, { "h", hash }, { "z", Gzip(path).Length } });
        }
        byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "version", args[2] }, { "files", files } }));

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        listener.Start();
        Console.WriteLine("serving " + files.Count + " files of " + root + " as version " + args[2] + " on port " + args[1]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string url = context.Request.Url.AbsolutePath, path;
            byte[] body = url == "/win/manifest" ? manifest
                : url.StartsWith("/win/f/") && paths.TryGetValue(url.Substring(7), out path) ? Gzip(path) : null;
            context.Response.StatusCode = body == null ? 404 : 200;
            try { if (body != null) context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); }
            catch (Exception e) { Console.Error.WriteLine(url + ": " + e.Message); }
        }
    }

    static byte[] Gzip(string path)
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionMode.Compress)) { byte[] data = File.ReadAllBytes(path); gzip.Write(data, 0, data.Length); }
        return packed.ToArray();
    }
}
