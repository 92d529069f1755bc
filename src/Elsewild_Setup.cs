/*
 * Installs, updates and uninstalls a game for the current user. Main reads switches into shared
 * static state on App, fills in the install and data folders, and then either relaunches itself
 * from a temp copy to uninstall or opens the Win window. Net fetches a JSON manifest of files,
 * downloads each one gzipped under its hash, checks the hash while writing to a ".part" file and
 * swaps the result into place. Installed keeps the installed manifest in installed.json, writes
 * the per-user uninstall registry key, makes shortcuts and checks whether the game is running from
 * the target folder. Gfx draws the pixel-art interface from embedded resources, including a bitmap
 * font tinted per colour. App.Test and App.Dir must be set before Installed's key and paths are
 * read, because those properties use them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Elsewild
{
    /// <summary>
    /// One manifest entry: h is the lowercase hex SHA-256 of the unpacked file and also the key it
    /// is downloaded under, p names the file in logs and errors, s is summed into Manifest.Size,
    /// and z is 0 when the manifest leaves it out and is otherwise only carried through.
    /// </summary>
    class FileRec { public string p; public long s; public string h; public long z; }
    /// <summary>
    /// Size adds up each entry's s on every read, so it follows later changes to files; Register
    /// divides it by 1024 for the uninstall entry.
    /// </summary>
    class Manifest { public string version; public List<FileRec> files = new List<FileRec>(); public long Size { get { return files.Sum(f => f.s); } } }

    static class App
    {
        public const string ExeName = "Elsewild.exe";
        public const string UpdaterName = "Elsewild Updater.exe";
        public const string Publisher = "Nightjar Works";
        /// <summary>
        /// Replaced by /base, or by ELSEWILD_DL_BASE when no /base is given; the trailing slash is
        /// trimmed so "/win/..." can be appended directly.
        /// </summary>
        public static string Base = "https://api.game.example/download";
        /// <summary>
        /// One of "install", "apply" or "uninstall"; /apply and /uninstall set it, and a later
        /// switch overrides an earlier one.
        /// </summary>
        public static string Mode = "install";
        public static string Dir;
        public static string Stage;
        public static string DataDir;
        public static string ShotDir;
        public static string Args = "";
        /// <summary>
        /// Test changes the registry key name and sends shortcuts into Dir\_test; /autoplay sets
        /// Auto as well as AutoPlay.
        /// </summary>
        public static bool Test, Auto, AutoPlay, FromTemp;
        /// <summary>
        /// The one process Running ignores; it stays 0 when /pid is missing or is not a number.
        /// </summary>
        public static int Pid;
        static readonly string LogPath = Path.Combine(Path.GetTempPath(), "elsewild-setup-log.txt");

        /// <summary>
        /// Test installs get their own uninstall key, so registering one never overwrites the
        /// other's entry.
        /// </summary>
        public static string Key { get { return Test ? "ElsewildTest" : "Elsewild"; } }
        public static string RegPath { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key; } }

        /// <summary>
        /// Write errors are swallowed, so logging can never stop setup.
        /// </summary>
        public static void Log(string s) { try { File.AppendAllText(LogPath, DateTime.Now.ToString("s") + "  " + s + "\r\n"); } catch {} }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// WinForms needs a single-threaded apartment, and so does the WScript.Shell COM object
        /// used for shortcuts.
        /// </summary>
        [STAThread]
        static int Main(string[] a)
        {
            // Switches are matched case-insensitively, and unknown ones are ignored.
            for (int i = 0; i < a.Length; i++)
            {
                string k = a[i].ToLowerInvariant();
                // next moves i past the value so it is not read again as a switch; at the end of
                // the list it returns "", so a trailing "/dir" sets Dir to "".
                Func<string> next = () => i + 1 < a.Length ? a[++i] : "";
                if (k == "/apply") { Mode = "apply"; Stage = next(); }
                else if (k == "/uninstall") Mode = "uninstall";
                else if (k == "/pid") int.TryParse(next(), out Pid);
                else if (k == "/base") Base = next().TrimEnd('/');
                else if (k == "/dir") Dir = next();
                else if (k == "/data") DataDir = next();
                else if (k == "/shots") ShotDir = next();
                else if (k == "/args") Args = next();
                else if (k == "/test") Test = true;
                else if (k == "/auto") Auto = true;
                else if (k == "/autoplay") { Auto = AutoPlay = true; }
                else if (k == "/fromtemp") FromTemp = true;
            }
            string dl = Environment.GetEnvironmentVariable("ELSEWILD_DL_BASE");
            // The environment variable is used only when no /base switch appears, so the command
            // line always wins.
            if (!string.IsNullOrEmpty(dl) && !a.Any(x => x.ToLowerInvariant() == "/base")) Base = dl.TrimEnd('/');
            // Order: /dir, then the registered InstallLocation, then
            // LocalAppData\Programs\Elsewild for a fresh install, or else the running exe's own
            // folder. Location reads RegPath, so this must come after /test has been parsed.
            if (Dir == null) Dir = Installed.Location() ?? (Mode == "install"
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Elsewild")
                : Path.GetDirectoryName(Application.ExecutablePath));
            if (DataDir == null) DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Endure");
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            Log("start " + Mode + " dir=" + Dir + " base=" + Base + (Test ? " test" : ""));
            // Windows spawns the uninstaller out of the very folder it's
            // about to empty, and will not delete the folder under it — so it
            // steps out and works on a copy
            if (Mode == "uninstall" && !FromTemp)
            {
                // Eight hex characters of a new GUID make the name unique, so uninstallers started
                // one after another don't overwrite each other's copies.
                string temp = Path.Combine(Path.GetTempPath(), "Elsewild-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(Application.ExecutablePath, temp, true);
                // The copy gets the original switches quoted, plus /fromtemp so it does not
                // relaunch again, plus /dir so it targets the install folder rather than its own
                // temp folder. /dir comes last, and a later switch wins in the loop, so it
                // overrides any earlier /dir.
                Process.Start(new ProcessStartInfo(temp, string.Join(" ", a.Select(s => Q(s))) + " /fromtemp /dir " + Q(Dir)) { UseShellExecute = false });
                return 0;
            }
            // Failures are ignored, so setup still runs, unscaled, where the call is missing.
            try { SetProcessDPIAware(); } catch {}
            Application.EnableVisualStyles();
            Application.Run(new Win());
            return 0;
        }

        /// <summary>
        /// Embedded quotes are dropped, not escaped, so a"b becomes "ab".
        /// </summary>
        public static string Q(string s) { return "\"" + s.Replace("\"", "") + "\""; }
    }

    static class Installed
    {
        // the folder the game lives in, from the current user's uninstall key
        public static string Location()
        {
            // A missing key, a missing or empty value, or any registry error all give null, so
            // callers fall back to a default.
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(App.RegPath)) { string s = k == null ? null : k.GetValue("InstallLocation") as string; return string.IsNullOrEmpty(s) ? null : s; } } catch { return null; }
        }

        public static Manifest Read(string dir)
        {
            // Returns null when the file is missing or unparsable, so callers treat that as
            // nothing installed.
            try { return Net.Parse(File.ReadAllText(Path.Combine(dir, "installed.json"))); } catch { return null; }
        }

        /// <summary>
        /// Uses the same short keys that Parse reads, so Read(dir) returns what Write(dir, m)
        /// stored.
        /// </summary>
        public static void Write(string dir, Manifest m)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["version"] = m.version;
            o["files"] = m.files.Select(f => new Dictionary<string, object>() { { "p", f.p }, { "s", f.s }, { "h", f.h }, { "z", f.z } }).ToList();
            File.WriteAllText(Path.Combine(dir, "installed.json"), new JavaScriptSerializer().Serialize(o));
        }

        // CurrentUser is the same hive to a 32-bit setup and a 64-bit game,
        // so the key is written by one and seen by both
        public static void Register(string dir, Manifest m)
        {
            // CreateSubKey opens the key if it already exists, so a reinstall or update overwrites
            // the values in place.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(App.RegPath))
            {
                k.SetValue("DisplayName", App.Test ? "Elsewild (test)" : "Elsewild");
                k.SetValue("DisplayVersion", m.version);
                k.SetValue("Publisher", App.Publisher);
                k.SetValue("DisplayIcon", Path.Combine(dir, App.ExeName));
                k.SetValue("InstallLocation", dir);
                k.SetValue("URLInfoAbout", "https://game.example");
                // through the copy, or uninstalling empties the folder the
                // uninstaller is standing in and it refuses to delete it
                k.SetValue("UninstallString", App.Q(Path.Combine(dir, App.UpdaterName)) + " /uninstall" + (App.Test ? " /test" : ""));
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The value is in kilobytes, cast to a 32-bit DWORD; for example 52,428,800 bytes
                // gives 51200.
                k.SetValue("EstimatedSize", (int)(m.Size / 1024), RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// With false, a missing key is not an error; other failures are swallowed.
        /// </summary>
        public static void Unregister() { try { Registry.CurrentUser.DeleteSubKeyTree(App.RegPath, false); } catch {} }

        /// <summary>
        /// In test mode both shortcut folders sit under Dir\_test, so a test run never touches the
        /// real desktop or Start menu.
        /// </summary>
        public static string Desktop { get { return App.Test ? Path.Combine(App.Dir, "_test", "Desktop") : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        public static string StartMenu { get { return App.Test ? Path.Combine(App.Dir, "_test", "Programs") : Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }

        // through WScript.Shell over COM, so the one build handles
        // 32 and 64 bit alike; where there is no COM (Mono), through the WScript assembly
        public static void Shortcut(string folder, string dir)
        {
            Directory.CreateDirectory(folder);
            // On Windows the ProgID resolves the COM class; a runtime that throws
            // NotImplementedException falls back to the named assembly, and a missing type then
            // throws.
            Type t; try { t = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { t = Type.GetType("WScript.Shell, WScript", true); }
            object shell = Activator.CreateInstance(t);
            // Every call is late-bound through reflection: CreateShortcut returns a link object,
            // its properties are set one by one, and nothing is written to disk until Save.
            object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(folder, "Elsewild.lnk") });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.Combine(dir, App.ExeName) });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { dir });
            // ",0" picks the exe's first icon.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.Combine(dir, App.ExeName) + ",0" });
            lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "Elsewild" });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        }

        public static void Unshortcut()
        {
            string[] roots = { Desktop, StartMenu };
            // Each delete is tried on its own, so one failure does not skip the other folder.
            foreach (string r in roots) try { File.Delete(Path.Combine(r, "Elsewild.lnk")); } catch {}
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        // is @dir's game running, not counting the process passed in /pid
        public static bool Running(string dir)
        {
            // Compared on the full lowercased path, so a copy of the game run from elsewhere is
            // not counted. The path comes from QueryFullProcessImageName, which a 32-bit setup can
            // ask of the 64-bit game; MainModule throws there.
            string want = Path.GetFullPath(Path.Combine(dir, App.ExeName)).ToLowerInvariant();
            // GetProcessesByName matches the process name without ".exe".
            foreach (Process p in Process.GetProcessesByName("Elsewild"))
                try { StringBuilder name = new StringBuilder(1024); int size = name.Capacity; if (p.Id != App.Pid && QueryFullProcessImageName(p.Handle, 0, name, ref size) && name.ToString().ToLowerInvariant() == want) return true; } catch {}
            return false;
        }
    }

    static class Net
    {
        public static Manifest Parse(string json)
        {
            // 64 << 20 allows about 67 million characters, far above the serializer's default
            // limit, for large manifests.
            JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = 64 << 20 };
            Dictionary<string, object> d = (Dictionary<string, object>)ser.DeserializeObject(json);
            // The casts and lookups throw on a missing or mistyped "version" or "files". Read
            // catches that, but GetManifest passes it on to its caller.
            Manifest m = new Manifest() { version = (string)d["version"] };
            foreach (Dictionary<string, object> f in (object[])d["files"])
                m.files.Add(new FileRec() { p = (string)f["p"], s = Convert.ToInt64(f["s"]), h = (string)f["h"], z = f.ContainsKey("z") ? Convert.ToInt64(f["z"]) : 0 });
            return m;
        }

        static System.Net.HttpWebRequest Req(string url)
        {
            System.Net.HttpWebRequest r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            r.UserAgent = "ElsewildSetup/1";
            r.Timeout = 30000; r.ReadWriteTimeout = 30000;
            // Decompression stays off, so the gzip body reaches Fetch whole and the Counting
            // stream sees the compressed bytes on the wire.
            r.AutomaticDecompression = System.Net.DecompressionMethods.None;
            return r;
        }

        public static Manifest GetManifest()
        {
            // The tick count makes each URL unique, so no cache can serve an old manifest.
            using (var r = (System.Net.HttpWebResponse)Req(App.Base + "/win/manifest?t=" + DateTime.UtcNow.Ticks).GetResponse())
            using (StreamReader rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return Parse(rd.ReadToEnd());
        }

        public static string Sha(string path)
        {
            // Lowercase hex, the same form as the manifest's h, so the two can be compared as
            // strings.
            using (FileStream fs = File.OpenRead(path)) using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(fs));
        }

        static string Hex(byte[] b) { StringBuilder sb = new StringBuilder(); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }

        // stream through gunzip so the bytes on the wire are counted too
        public static void Fetch(FileRec f, string path, Action<long> progress)
        {
            Exception last = null;
            // Up to four attempts, waiting 800, 1600, 2400 and 3200 ms after each failure; once
            // the fourth fails, the last exception is thrown.
            for (int tries = 0; tries < 4; tries++)
            {
                // got counts the compressed bytes of this attempt only, so a failure can take back
                // exactly what it reported: receiving 300,000 bytes and then failing reports
                // -300,000.
                long got = 0;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The download goes to a side file, so a broken transfer never replaces the
                    // file already in place; a retry's File.Create truncates what is left.
                    string tmp = path + ".part";
                    using (var r = (System.Net.HttpWebResponse)Req(App.Base + "/win/f/" + f.h).GetResponse())
                    using (Stream s = r.GetResponseStream())
                    using (Counting c = new Counting(s, k => { got += k; progress(k); }))
                    using (GZipStream gz = new GZipStream(c, CompressionMode.Decompress))
                    using (SHA256 h = SHA256.Create())
                    using (FileStream o = File.Create(tmp))
                    {
                        byte[] buf = new byte[1 << 16]; int n;
                        // The hash is taken over the unpacked bytes as they are written, so the
                        // file is read only once.
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0) { o.Write(buf, 0, n); h.TransformBlock(buf, 0, n, null, 0); }
                        h.TransformFinalBlock(buf, 0, 0);
                        if (Hex(h.Hash) != f.h) throw new IOException("a file came damaged: " + f.p);
                    }
                    // Swap runs after every stream is closed, so the .part file is no longer held
                    // open.
                    Swap(tmp, path);
                    return;
                }
                catch (Exception e) { last = e; App.Log("fetch " + f.p + " try " + tries + ": " + e.Message); progress(-got); Thread.Sleep(800 * (tries + 1)); }
            }
            throw last;
        }

        /// <summary>
        /// Clears attributes such as read-only, deletes the target and moves the new file in. Up to
        /// 21 attempts run 250 ms apart, about five seconds in all, before the error is passed on.
        /// </summary>
        public static void Swap(string from, string to)
        {
            for (int i = 0; ; i++) 
            {
                try { if (File.Exists(to)) { File.SetAttributes(to, FileAttributes.Normal); File.Delete(to); } File.Move(from, to); return; }
                catch (Exception) { if (i >= 20) throw; Thread.Sleep(250); }
            }
        }
    }

    // a read-only stream that reports the size of each read it passes on
    class Counting : Stream
    {
        /// <summary>
        /// on gets the byte count of each read that returns data; the zero-byte read at the end of
        /// the stream is not reported.
        /// </summary>
        readonly Stream s; readonly Action<int> on;
        public Counting(Stream s, Action<int> on) { this.s = s; this.on = on; }
        public override int Read(byte[] b, int o, int c) { int n = s.Read(b, o, c); if (n > 0) on(n); return n; }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() {}
        public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        /// <summary>
        /// Disposing also closes the wrapped stream, so Fetch's using chain releases the response
        /// stream through it.
        /// </summary>
        protected override void Dispose(bool d) { if (d) s.Dispose(); base.Dispose(d); }
    }

    // ====================================================================
    // drawing
    // ====================================================================
    static class Gfx
    {
        /// <summary>
        /// Images stay cached for the life of the process, and every caller gets the same instance,
        /// so disposing one would break later draws.
        /// </summary>
        static readonly Dictionary<string, Bitmap> img = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Keyed by the colour's ARGB value, so each distinct colour is tinted once.
        /// </summary>
        static readonly Dictionary<int, Bitmap> tints = new Dictionary<int, Bitmap>();
        static Bitmap font;
        static string chars;
        static int[] adv;
        /// <summary>
        /// Glyph cell width and height, and the origin offset subtracted when a glyph is drawn.
        /// </summary>
        static int cw, ch, ox, oy;

        public static Color C(string h) { return ColorTranslator.FromHtml(h); }

        static Stream Res(string name)
        {
            // Embedded resources are looked up with an "a." prefix on the file name.
            return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("a." + name);
        }

        // everything compiled into the one exe, read from its own resources
        public static Bitmap Get(string k)
        {
            Bitmap b; if (img.TryGetValue(k, out b)) return b;
            using (Stream s = Res(k + ".png")) using (Bitmap raw = new Bitmap(s))
            {
                // The image is redrawn into 32-bit premultiplied ARGB, the format GDI+ draws
                // fastest.
                b = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(b)) g.DrawImage(raw, new Rectangle(0, 0, raw.Width, raw.Height), 0, 0, raw.Width, raw.Height, GraphicsUnit.Pixel);
            }
            img[k] = b; return b;
        }

        public static Stream Sound(string k) { return Res(k + ".wav"); }

        // the window's icon, from the exe's own resources
        public static Icon Icon() { using (Stream s = Res("icon.ico")) return new Icon(s); }

        // ---- bitmap text ----
        // a glyph sheet with its cell size, origin, characters and advances
        public static void LoadFont()
        {
            // Must run before TextW, Txt or Tint, which all use the fields it fills.
            font = Get("font");
            string json;
            using (Stream s = Res("font.json")) using (StreamReader r = new StreamReader(s, Encoding.UTF8)) json = r.ReadToEnd();
            Dictionary<string, object> f = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            object[] cell = (object[])f["cell"], org = (object[])f["origin"];
            cw = (int)cell[0]; ch = (int)cell[1]; ox = (int)org[0]; oy = (int)org[1];
            chars = (string)f["chars"];
            // adv[i] is the advance of chars[i]; the two line up by index.
            adv = ((object[])f["adv"]).Select(x => Convert.ToInt32(x)).ToArray();
        }
        public static int TextW(string s)
        {
            // Unknown characters count as 4 pixels, and one pixel of trailing spacing is dropped:
            // advances of 6 and 5 give 10, and "" gives 0.
            int w = 0; foreach (char glyph in s) { int i = chars.IndexOf(glyph); w += i < 0 ? 4 : adv[i]; }
            return Math.Max(0, w - 1);
        }

        // the one mask tinted per colour: the alpha is the atlas's, the three
        // colour bytes the colour
        static Bitmap Tint(Color c)
        {
            int k = c.ToArgb(); Bitmap b;
            if (tints.TryGetValue(k, out b)) return b;
            b = new Bitmap(font.Width, font.Height, PixelFormat.Format32bppPArgb);
            // The matrix zeroes the source colour, keeps alpha, and adds the colour through the
            // last row, so every glyph comes out in c at the sheet's alpha.
            ColorMatrix cm = new ColorMatrix(new float[][] { new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 }, new float[] { c.R / 255f, c.G / 255f, c.B / 255f, 0, 1 } });
            using (ImageAttributes ia = new ImageAttributes())
            using (Graphics g = Graphics.FromImage(b)) { ia.SetColorMatrix(cm); g.DrawImage(font, new Rectangle(0, 0, font.Width, font.Height), 0, 0, font.Width, font.Height, GraphicsUnit.Pixel, ia); }
            tints[k] = b; return b;
        }
        // (x,y) is the text's position; the glyph cell is drawn offset by the
        // sheet's origin
        public static void Txt(Graphics g, string s, int x, int y, Color c, float a = 1)
        {
            Bitmap t = Tint(c);
            foreach (char glyph in s)
            {
                int i = chars.IndexOf(glyph);
                if (i < 0) { x += 4; continue; }
                // Glyphs sit in one row, glyph i at column i * cw; unknown characters move x by 4,
                // matching TextW.
                Draw(g, t, x - ox, y - oy, a, i * cw, 0, cw, ch);
                x += adv[i];
            }
        }
        public static void Shadow(Graphics g, string s, int x, int y, Color c, float a = 1)
        {
            // Draws the Shade copy one pixel lower first, so the coloured text sits on top.
            Txt(g, s, x, y + 1, Shade, a);
            Txt(g, s, x, y, c, a);
        }
        public static string FitLeft(string s, int w)
        {
            if (TextW(s) <= w) return s;
            while (s.Length > 1 && TextW("…" + s) > w) s = s.Substring(1);
            return "…" + s;
        }

        public static void Draw(Graphics g, Bitmap b, int x, int y, float a = 1, int sx = 0, int sy = 0, int sw = -1, int sh = -1)
        {
            // A negative sw means the whole bitmap; sh is taken from the bitmap at the same time.
            if (sw < 0) { sw = b.Width; sh = b.Height; }
            // Nearly transparent draws are skipped, and nearly opaque ones skip the slower
            // ImageAttributes path.
            if (a <= 0.003f) return;
            if (a >= 0.997f) { g.DrawImage(b, new Rectangle(x, y, sw, sh), sx, sy, sw, sh, GraphicsUnit.Pixel); return; }
            using (ImageAttributes ia = new ImageAttributes())
            {
                // Matrix33 scales alpha, so a = 0.5 draws at half opacity.
                ia.SetColorMatrix(new ColorMatrix() { Matrix33 = a });
                g.DrawImage(b, new Rectangle(x, y, sw, sh), sx, sy, sw, sh, GraphicsUnit.Pixel, ia);
            }
        }

        public static void Fill(Graphics g, Color c, int x, int y, int w, int h)
        {
            // Non-positive sizes draw nothing, so Frame's w - 4 and h - 4 on a tiny panel are
            // harmless.
            if (w <= 0 || h <= 0) return;
            using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h);
        }

        // the one pixel-art panel: straight edges, corner pixels traced by hand
        public static void Frame(Graphics g, int x, int y, int w, int h, Color fill, Color edge)
        {
            // The fill leaves out the four corner pixels, the edges start two pixels in, and one
            // diagonal pixel closes each corner. For w = 10 the top edge runs from x + 2 to x + 7,
            // with a corner pixel at x + 1 and x + 8 on the next row.
            Fill(g, fill, x + 1, y, w - 2, h);
            Fill(g, fill, x, y + 1, 1, h - 2);
            Fill(g, fill, x + w - 1, y + 1, 1, h - 2);
            Fill(g, edge, x + 2, y, w - 4, 1);
            Fill(g, edge, x + 2, y + h - 1, w - 4, 1);
            Fill(g, edge, x, y + 2, 1, h - 4);
            Fill(g, edge, x + w - 1, y + 2, 1, h - 4);
            Fill(g, edge, x + 1, y + 1, 1, 1); Fill(g, edge, x + w - 2, y + 1, 1, 1);
            Fill(g, edge, x + 1, y + h - 2, 1, 1); Fill(g, edge, x + w - 2, y + h - 2, 1, 1);
        }

        public static readonly Color Text = C("#efe6d8"), Body = C("#d8cce6"), Mute = C("#a898b8"), Faint = C("#8a8098");
        public static readonly Color Gold = C("#e2c36f"), GoldL = C("#fff2c0"), GoldD = C("#a98a3f");
        public static readonly Color Red = C("#e07a6a");
        public static readonly Color Shade = C("#0a0810");
        public static readonly Color Ink = C("#17121c"), Edge = C("#3a3144"), CardEdge = C("#2e2638"), Strip = C("#100c16");
    }

    // a push-button cut from the resource art
    class Btn
    {
        /// <summary>
        /// id picks the art "btn_&lt;id&gt;_n"; act is kept as given for whoever handles the press.
        /// </summary>
        public string id, act; public int x, y;
        public Btn(string id, int x, int y, string act) { this.id = id; this.x = x; this.y = y; this.act = act; }
        public Bitmap N { get { return Gfx.Get("btn_" + id + "_n"); } }
        public int W { get { return N.Width; } }
        public int H { get { return N.Height - 1; } } // bottom row is the anti-alias below
    }

    /// <summary>
    /// Holds only an id, a position and a width.
    /// </summary>
    class Chk
    {
        public string id; public int x, y, w;
        public Chk(string id, int x, int y, int w) { this.id = id; this.x = x; this.y = y; this.w = w; }
    }
}
