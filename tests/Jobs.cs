using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Elsewild.Tests
{
    // The jobs end to end: the built exe started as the README starts it, under the display that the
    // README's test command gives, against the server and game stand-ins. They share the log and the
    // ElsewildTest key, so they stay in this one class and run one after another.
    public class Jobs : IDisposable
    {
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
        static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elsewild Setup.exe");
        /// <summary>
        /// This sits in the shared temp folder, not under work, so Dispose does not remove it. The
        /// uninstall test reads its result from here.
        /// </summary>
        static readonly string Log = Path.Combine(Path.GetTempPath(), "elsewild-setup-log.txt");
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElsewildTest";

        /// <summary>
        /// A new GUID per instance, and xUnit builds a new instance for each test, so no two tests
        /// share a work folder.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "elsewild-jobs-" + Guid.NewGuid().ToString("N"));
        readonly string game, dir, shots;
        Process server;
        string url;

        public Jobs()
        {
            // Only game is created here. dir and shots are bare paths that the setup is expected
            // to create.
            game = Folder("game"); dir = Path.Combine(work, "Elsewild"); shots = Path.Combine(work, "shots");
            File.Copy(Path.Combine(Stubs, "Elsewild.exe"), Path.Combine(game, "Elsewild.exe"));
            File.WriteAllText(Path.Combine(game, "readme.txt"), "first");
            Directory.CreateDirectory(Path.Combine(game, "data"));
            // 300000 bytes whose values wrap past 255, for example i = 40 gives 280, stored as 24.
            // The size feeds the EstimatedSize check below.
            File.WriteAllBytes(Path.Combine(game, "data", "world.pak"), Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            // Clears a key left by a run that never reached Dispose. With false, a missing key
            // does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        public void Dispose()
        {
            Stop();
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            // A process that still holds a file can make the delete fail, and that failure is
            // ignored.
            try { Directory.Delete(work, true); } catch { }
        }

        string Folder(string name) { return Directory.CreateDirectory(Path.Combine(work, name)).FullName; }
        string In(string p) { return Path.Combine(dir, p); }

        void Serve(string version)
        {
            Stop();
            // Binding port 0 lets the OS pick a free port, which is read and then released for the
            // server to take.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            server = Process.Start(new ProcessStartInfo("mono", Quote(Path.Combine(Stubs, "ElsewildServer.exe"), game, port.ToString(), version))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints its first line only after its listener has started, so reading it
            // means requests can be sent.
            server.StandardOutput.ReadLine();
            url = "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Kill can throw if the server has already exited. WaitForExit makes sure the old process
        /// is gone before Serve starts another.
        /// </summary>
        void Stop() { if (server != null) { try { server.Kill(); } catch { } server.WaitForExit(); server = null; } }

        /// <summary>
        /// Each argument is wrapped in double quotes, for example ("a b", "c") gives "a b" "c", so
        /// paths and "--world one" stay single arguments.
        /// </summary>
        static string Quote(params string[] args) { return string.Join(" ", args.Select(a => "\"" + a + "\"")); }

        // Starts an exe as the README does and waits for it to end.
        void Run(string exe, params string[] args)
        {
            var start = new ProcessStartInfo("mono", Quote(new[] { exe }.Concat(args).ToArray())) { UseShellExecute = false };
            start.EnvironmentVariables["MONO_PATH"] = Stubs;
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
            using (Process p = Process.Start(start))
                Assert.True(p.WaitForExit(120000), exe + " did not end");
        }

        void Install(params string[] more)
        {
            Run(Setup, new[] { "/test", "/auto", "/dir", dir, "/base", url, "/shots", shots }.Concat(more).ToArray());
        }

        static object Value(string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue(name);
        }

        static string Wait(string file, Func<string, bool> done)
        {
            // Polls up to 120 times at 500 ms, about one minute. If the file never appears, the
            // final read throws and the test fails.
            for (int i = 0; i < 120 && !(File.Exists(file) && done(File.ReadAllText(file))); i++) Thread.Sleep(500);
            return File.ReadAllText(file);
        }

        [Fact]
        public void InstallPutsTheGameInPlaceAndRegistersIt()
        {
            Serve("1.0");
            Install();
            Assert.Equal("first", File.ReadAllText(In("readme.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(game, "data", "world.pak")), File.ReadAllBytes(In("data/world.pak")));
            Assert.Equal("1.0", Installed.Read(dir).version);
            Assert.True(File.Exists(In("Elsewild Updater.exe")));
            Assert.Equal("1.0", Value("DisplayVersion"));
            Assert.Equal(dir, Value("InstallLocation"));
            // Expected in KiB: the game exe plus 300000 bytes of world.pak plus 5 bytes of
            // "first", divided by 1024. So the updater exe and installed.json are left out of the
            // count.
            Assert.Equal((int)((new FileInfo(In("Elsewild.exe")).Length + 300005) / 1024), Value("EstimatedSize"));
            Assert.Contains("TargetPath=" + In("Elsewild.exe"), File.ReadAllText(In("_test/Desktop/Elsewild.lnk")));
            Assert.True(File.Exists(In("_test/Programs/Elsewild.lnk")));
            // The names are sorted so the order the setup saved them in does not matter.
            Assert.Equal(new[] { "done.png", "installing.png", "options.png", "welcome.png" }, Directory.GetFiles(shots).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void ASecondRunUpdatesTheInstall()
        {
            Serve("1.0");
            Install();
            File.WriteAllText(Path.Combine(game, "readme.txt"), "second");
            File.Delete(Path.Combine(game, "data", "world.pak"));
            // The restarted server lists the changed game folder as 1.1. world.pak is no longer
            // listed, so the second install must remove it.
            Serve("1.1");
            Install();
            Assert.Equal("second", File.ReadAllText(In("readme.txt")));
            Assert.False(File.Exists(In("data/world.pak")));
            Assert.Equal("1.1", Installed.Read(dir).version);
            Assert.Equal("1.1", Value("DisplayVersion"));
        }

        [Fact]
        public void AutoplayStartsTheGameInItsFolder()
        {
            Serve("1.0");
            Install("/autoplay");
            Assert.Equal("", Wait(In("started.txt"), s => s.Length > 0).Trim());
        }

        [Fact]
        public void ADamagedDownloadEndsOnTheFailedPage()
        {
            Serve("1.0");
            // The server took its list before this write, so it sends bytes that no longer match
            // the listed hash and size.
            File.WriteAllText(Path.Combine(game, "readme.txt"), "changed after the server took its list");
            Install();
            Assert.False(File.Exists(In("installed.json")));
            Assert.Null(Value("DisplayVersion"));
            Assert.True(File.Exists(Path.Combine(shots, "failed.png")));
        }

        // Stages version 1.1 as the game would: readme.txt staged, new.txt left for the server to
        // send, world.pak dropped, and the update.json that the server's list gives.
        string Stage(string extra = null)
        {
            // Installs 1.0 first, so the updater, installed.json and registry values exist before
            // anything is staged.
            Serve("1.0");
            Install();
            File.WriteAllText(Path.Combine(game, "readme.txt"), "staged");
            File.WriteAllText(Path.Combine(game, "new.txt"), "fetched");
            File.Delete(Path.Combine(game, "data", "world.pak"));
            Serve("1.1");
            string stage = Folder("stage"), files = Folder("stage/files");
            // Only readme.txt goes into the staged files, so new.txt has to be fetched from the
            // server during the apply.
            File.Copy(Path.Combine(game, "readme.txt"), Path.Combine(files, "readme.txt"));
            string list = new WebClient().DownloadString(url + "/win/manifest");
            // The extra entry goes first in the files array. This relies on the compact JSON the
            // server writes, with no space after "files":[.
            if (extra != null) list = list.Replace("\"files\":[", "\"files\":[" + extra + ",");
            File.WriteAllText(Path.Combine(stage, "update.json"), list);
            return stage;
        }

        [Fact]
        public void ApplyPutsAStagedUpdateInPlaceAndRestartsTheGame()
        {
            string stage = Stage();
            Run(In("Elsewild Updater.exe"), "/apply", stage, "/args", "--world one", "/test", "/base", url, "/shots", shots);
            Assert.Equal("staged", File.ReadAllText(In("readme.txt")));
            Assert.Equal("fetched", File.ReadAllText(In("new.txt")));
            Assert.False(File.Exists(In("data/world.pak")));
            Assert.Equal("1.1", Installed.Read(dir).version);
            Assert.Equal("1.1", Value("DisplayVersion"));
            // After a successful apply, the stage folder is expected to be gone.
            Assert.False(Directory.Exists(stage));
            Assert.Equal("--world one", Wait(In("started.txt"), s => s.Length > 0).Trim());
            Assert.True(File.Exists(Path.Combine(shots, "apply_updating.png")));
        }

        [Fact]
        public void ApplyOfAFileOutsideTheFolderKeepsTheOldRecordAndRestartsTheGame()
        {
            // The entry climbs out of the install folder, and its hash "00" matches no served
            // file.
            string stage = Stage("{\"p\":\"../outside.txt\",\"s\":1,\"h\":\"00\"}");
            Run(In("Elsewild Updater.exe"), "/apply", stage, "/args", "--again", "/test", "/base", url);
            Assert.Equal("1.0", Installed.Read(dir).version);
            // Nothing may be written next to the install folder, and the record must stay at 1.0.
            Assert.False(File.Exists(Path.Combine(work, "outside.txt")));
            Assert.Equal("--again", Wait(In("started.txt"), s => s.Length > 0).Trim());
        }

        [Fact]
        public void UninstallRemovesWhatTheInstallPutThere()
        {
            Serve("1.0");
            Install();
            // mine.txt is in no manifest, so the uninstall is expected to keep it.
            File.WriteAllText(In("mine.txt"), "not the installer's");
            string saves = Folder("saves");
            File.WriteAllText(Path.Combine(saves, "world1.sav"), "save");
            Run(In("Elsewild Updater.exe"), "/uninstall", "/test", "/auto", "/data", saves);
            // The removal is confirmed from the log rather than assumed done when the updater
            // exits.
            Wait(Log, s => s.Contains("removed from " + dir));
            // Only mine.txt may remain, so the updater exe and the _test shortcuts must go too.
            Assert.Equal(new[] { In("mine.txt") }, Directory.GetFileSystemEntries(dir));
            Assert.True(File.Exists(Path.Combine(saves, "world1.sav")));
            Assert.Null(Value("DisplayVersion"));
        }
    }
}
