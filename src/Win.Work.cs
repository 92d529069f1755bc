/*
 * Runs the slow jobs of the setup window on background threads: reading the manifest, installing
 * or checking a folder against it, applying a staged update from inside the game, and removing an
 * install. The jobs report to the painting code through the shared fields status, err, doneB and
 * needB. Install and apply finish by setting workDone, while removal switches page through
 * BeginInvoke. Bring is the step that install and apply share: it compares the manifest with the
 * disk and the old manifest, fetches what differs, and deletes what the new manifest dropped.
 * Under keeps every listed path inside the target folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Elsewild {

internal partial class Win {

    /// <summary>
    /// Holds only the version read from an existing install, for the welcome page text.
    /// </summary>
    private class PreviousInstall { public string version; }

    // ---------------- work

    private void LoadManifest() {
        try {
            // man is assigned only after the call returns, so other code sees either null or a
            // complete manifest. The install action does nothing while man is null.
            Manifest m = Net.GetManifest();
            man = m;
            App.Log("manifest " + m.version + ", " + m.files.Count + " files");
        } catch (Exception e) {
            App.Log("manifest: " + e.Message);
            // A non-null err makes the welcome page show this text in red and offer retry in place
            // of options and install.
            err = "Can't reach updates.example. Check your internet.";
        }
    }

    // Brings every file of the manifest into place, skipping those already right, sha by sha.
    private void Bring(Manifest m, string dir, Manifest old) {
        status = "Checking the files";
        var need = new List<FileRec>();
        // Maps each lowercased path of the old manifest to its recorded h. GroupBy with First
        // keeps the first entry when the old list names a path twice in different case, where
        // ToDictionary alone would throw.
        var have = old == null ? new Dictionary<string, string>()
                 : old.files.GroupBy(f => f.p.ToLowerInvariant())
                            .ToDictionary(x => x.Key, x => x.First().h);
        foreach (var f in m.files) {
            string dst = Under(dir, f.p);
            // The check loop runs over every file before anything is fetched, so one escaping path
            // stops the whole run with nothing downloaded.
            if (dst == null) throw new IOException("The update lists a file outside the game folder.");
            var fi = new FileInfo(dst);
            string h;
            // A file of the right length whose h in the old manifest equals the new one is taken
            // as unchanged, without reading it.
            if (fi.Exists && fi.Length == f.s && have.TryGetValue(f.p.ToLowerInvariant(), out h) && h == f.h) continue;
            // Otherwise a file of the right length is kept only if Net.Sha over its contents
            // equals f.h. A length mismatch skips the hashing.
            if (fi.Exists && fi.Length == f.s && Net.Sha(dst) == f.h) continue;
            need.Add(f);
        }
        if (need.Count > 0) {
            // Totals f.z when positive, else f.s. Example: one file with z 0 and s 300 plus one
            // with z 200 gives 500. Math.Max keeps the total at least 1, so the progress fraction
            // never divides by zero.
            needB = Math.Max(1, need.Sum(f => f.z > 0 ? f.z : f.s));
            doneB = 0;
            status = small ? "Getting the rest from updates.example" : "Installing Elsewild";
            foreach (var f in need) {
                string dst = Under(dir, f.p);
                // Interlocked.Add keeps doneB consistent with the UI thread, which reads it
                // through Interlocked.Read while painting.
                Net.Fetch(f, dst, delegate(long n) { Interlocked.Add(ref doneB, n); });
            }
        }
        // Files the new version dropped.
        if (old != null) {
            // Paths compare lowercased, so a file that only changed case in the new list is kept
            // rather than deleted.
            var keep = new HashSet<string>(m.files.Select(f => f.p.ToLowerInvariant()));
            foreach (var f in old.files)
                if (!keep.Contains(f.p.ToLowerInvariant())) {
                    string p = Under(dir, f.p);
                    // Paths outside the folder are skipped, and a delete that throws is ignored,
                    // leaving that file on disk.
                    if (p != null) try { File.Delete(p); } catch { }
                }
        }
        // Forces the bar to full, also when nothing needed fetching.
        Interlocked.Exchange(ref doneB, needB);
    }

    // Full path of a listed file, or null when it does not lie inside the folder.
    private static string Under(string dir, string p) {
        // The trailing separator (Path.DirectorySeparatorChar, '\\' on Windows) keeps a sibling such
        // as ...\Elsewild2 from passing the prefix test for ...\Elsewild. An empty dir means the current
        // folder. Paths that do not resolve, or that climb out with "..", give null.
        char sep = Path.DirectorySeparatorChar;
        string root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir).TrimEnd(sep) + sep;
        string full;
        // '/' in listed paths becomes the platform separator. GetFullPath collapses ".." segments
        // before the prefix test runs.
        try { full = Path.GetFullPath(Path.Combine(root, p.Replace('/', sep))); } catch { return null; }
        // Example: dir C:\Games\Elsewild gives root C:\Games\Elsewild\, and p "../x" resolves to
        // C:\Games\x, which fails the prefix test and returns null.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    private void InstallWork() {
        try {
            string dir = App.Dir;
            Directory.CreateDirectory(dir);

            // Taking updates over the top of what is running is how files get half-written.
            int n = 0;
            // Gives up after 21 sleeps of 500 ms, about ten and a half seconds: the check that
            // finds n at 21 throws.
            while (Installed.Running(dir)) {
                if (n > 20) throw new IOException("Close Elsewild first, then try again.");
                status = "Waiting for Elsewild to close";
                Thread.Sleep(500);
                n++;
            }

            // Read once into a local, since man is a volatile field another thread can replace.
            var m = man;
            var old = Installed.Read(dir);
            Bring(m, dir, old);

            // Keep the updater next to the game, so no installed copy is ever short one.
            string self = Application.ExecutablePath;
            string cpy = Path.Combine(dir, App.UpdaterName);
            // The copy is skipped when the manifest already lists the updater, or when this
            // process already runs from that very path and would copy onto itself.
            if (!m.files.Any(f => f.p.Equals(App.UpdaterName, StringComparison.OrdinalIgnoreCase))
                && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(cpy), StringComparison.OrdinalIgnoreCase)) {
                // The copy goes to a .part file first and is put in place through Net.Swap.
                File.Copy(self, cpy + ".part", true);
                Net.Swap(cpy + ".part", cpy);
            }

            // Write and Register come only after every file is in place, so an exception earlier
            // never records the new version.
            Installed.Write(dir, m);
            Installed.Register(dir, m);
            // An unticked desktop box deletes an existing desktop shortcut. The Start menu entry
            // is only ever added here, never removed.
            if (chk["desk"]) Installed.Shortcut(Installed.Desktop, dir);
            else try { File.Delete(Path.Combine(Installed.Desktop, "Elsewild.lnk")); } catch { }
            if (chk["start"]) Installed.Shortcut(Installed.StartMenu, dir);
            App.Log("installed " + m.version + " in " + dir);
        } catch (Exception e) {
            App.Log("install: " + e);
            // Network errors get a fixed message. IO and access errors show their own text,
            // shortened. Anything else gets a generic one.
            err = e is System.Net.WebException
                  ? "Can't reach updates.example. Check your internet."
                  : e is IOException || e is UnauthorizedAccessException
                  ? Short(e.Message) : "Something went wrong. Try again.";
        }
        // Set on success and on failure alike. The installing page takes it as the end and picks
        // done or failed from err.
        workDone = true;
    }

    private static string Short(string s) {
        s = s.Replace("\r", " ").Replace("\n", " ");
        // Line breaks become spaces. Text measuring over 300 by Gfx.TextW is cut to at most its
        // first 70 characters plus "...".
        return Gfx.TextW(s) <= 300 ? s : s.Substring(0, Math.Min(s.Length, 70)) + "...";
    }

    // The in-game updater: puts the staged update.json and its files in place, then restarts the game.
    private void ApplyWork() {
        string dir = App.Dir;
        try {
            // The manifest comes from update.json in App.Stage, not from the network.
            var m = Net.Parse(File.ReadAllText(Path.Combine(App.Stage, "update.json")));
            man = m;
            status = "Waiting for Elsewild to close";
            // Waits up to 60 seconds for the process App.Pid, then up to 40 polls of 250 ms for
            // Installed.Running to clear. Neither wait stops the update when it runs out.
            if (App.Pid > 0) try { Process.GetProcessById(App.Pid).WaitForExit(60000); } catch { }
            int k = 0;
            while (Installed.Running(dir) && k < 40) { Thread.Sleep(250); k++; }

            var old = Installed.Read(dir);
            // The staged files go into place first.
            string staged = Path.Combine(App.Stage, "files");
            // Only files present in the staging folder are copied in this pass. Bring fetches the
            // rest afterwards.
            var ok = m.files.Where(f => { string s = Under(staged, f.p); return s != null && File.Exists(s); }).ToList();
            // The progress bar is split so that copies count nine tenths and swaps the last tenth.
            // Example: needB 1000 with 4 parts gives about 900 during copying, then 25 per swap.
            needB = Math.Max(1, ok.Sum(f => f.s));
            doneB = 0;
            status = "Putting the new files in place";
            var parts = new List<string>();
            try {
                foreach (var f in ok) {
                    string src = Under(staged, f.p);
                    string dst = Under(dir, f.p);
                    if (dst == null) throw new IOException("The update lists a file outside the game folder.");
                    // The running updater cannot replace its own executable, so that file is
                    // skipped but still counted as done.
                    if (string.Equals(Path.GetFullPath(dst), Path.GetFullPath(Application.ExecutablePath),
                                      StringComparison.OrdinalIgnoreCase)) { Interlocked.Add(ref doneB, f.s); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Every file is first copied beside its target as .part. No swap happens until
                    // all copies have succeeded.
                    File.Copy(src, dst + ".part", true);
                    parts.Add(dst);
                    Interlocked.Add(ref doneB, f.s * 9 / 10);
                }
            } catch {
                // If a copy throws, the .part files already recorded in parts are removed and the
                // exception rethrown, before any installed file has been swapped.
                foreach (var p in parts) try { File.Delete(p + ".part"); } catch { }
                throw;
            }
            foreach (var p in parts) {
                Net.Swap(p + ".part", p);
                Interlocked.Add(ref doneB, Math.Max(1, needB / 10 / Math.Max(1, parts.Count)));
            }
            // Checks every file against the manifest, fetches any still missing or different, and
            // deletes those the old manifest listed and the new one lacks.
            Bring(m, dir, old);

            Installed.Write(dir, m);
            // Registration is renewed only when Installed.Location returns non-null, and an
            // exception there does not fail the update.
            try { if (Installed.Location() != null) Installed.Register(dir, m); } catch { }
            // The staging folder is removed on success here and on failure in the catch below.
            try { Directory.Delete(App.Stage, true); } catch { }
            status = null;
            App.Log("updated to " + m.version);
        } catch (Exception e) {
            App.Log("apply: " + e);
            err = e is System.Net.WebException
                  ? "Can't reach updates.example. Elsewild starts as it was." : "Elsewild starts as it was.";
            try { Directory.Delete(App.Stage, true); } catch { }
        }
        workDone = true;
        Interlocked.Exchange(ref doneB, Math.Max(1, needB));
        // A short pause lets the bar show full on success. A longer one leaves the error readable.
        Thread.Sleep(err == null ? 900 : 2600);
        try {
            // The game restarts from dir with App.Args after success and after failure alike.
            Process.Start(new ProcessStartInfo(Path.Combine(dir, App.ExeName), App.Args)
                { WorkingDirectory = dir, UseShellExecute = false });
        } catch (Exception e) { App.Log("restart: " + e.Message); }
        // FadeOut changes form state, so it runs on the UI thread.
        BeginInvoke((Action)FadeOut);
    }

    private void RemoveWork() {
        try {
            string dir = App.Dir;
            int n = 0;
            // Same wait limit as InstallWork, about ten and a half seconds.
            while (Installed.Running(dir)) {
                if (n > 20) throw new IOException("Close Elsewild first, then try again.");
                Thread.Sleep(500);
                n++;
            }
            Installed.Unshortcut();
            // Everything the installer put down, the saves only at the tick box.
            // Files first, the folders are removed when they are empty.
            var m = Installed.Read(dir);
            // Only files listed in the installed manifest are removed. Anything else in the folder
            // stays.
            if (m != null) foreach (var f in m.files) {
                string p = Under(dir, f.p);
                if (p == null) continue;
                // Each file gets up to 8 tries, 250 ms apart. Clearing attributes first lets
                // read-only files be deleted. A file that still resists is left behind.
                for (int k = 0; k < 8; k++) {
                    try { if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } break; }
                    catch { Thread.Sleep(250); }
                }
            }
            foreach (var x in new[] { "installed.json", App.UpdaterName })
                try { File.Delete(Path.Combine(dir, x)); } catch { }
            if (App.Test) try { Directory.Delete(Path.Combine(dir, "_test"), true); } catch { }
            // Longest paths first, so child folders are tried before their parents, and a parent
            // emptied by this loop is removed in the same pass.
            foreach (var d in Directory.Exists(dir)
                             ? Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)
                                 .OrderByDescending(x => x.Length).ToArray()
                             : new string[0])
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch { }
            Installed.Unregister();
            // The data folder goes only when the del box is ticked. An exception there leads to
            // the rfailed page.
            if (chk["del"] && Directory.Exists(App.DataDir)) Directory.Delete(App.DataDir, true);
            App.Log("removed from " + dir + (chk["del"] ? " with the saves" : ""));
            Thread.Sleep(500);
            // Go changes page state that the UI thread paints from, so it runs there through
            // BeginInvoke.
            BeginInvoke((Action)delegate { Go("removed"); });
        } catch (Exception e) {
            App.Log("remove: " + e);
            err = Short(e.Message);
            BeginInvoke((Action)delegate { Go("rfailed"); });
        }
    }

    // cmd waits on ping first, so the delete runs against a file nothing holds any more.
    private static void SelfDelete() {
        try {
            // The process is started and not awaited. An exception starting it is ignored.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c ping 127.0.0.1 -n 3 > nul & del /f /q " + App.Q(Application.ExecutablePath))
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        } catch { }
    }
}
}
