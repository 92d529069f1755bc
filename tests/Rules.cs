/*
 * In-process checks of the helpers: manifest parsing, the installed.json record, argument quoting,
 * the counting stream wrapper and the folder check. Under is reached by reflection because it is
 * private.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Elsewild.Tests
{
    // The rules the jobs rest on, run in-process.
    public class Rules
    {
        [Fact]
        public void ParseReadsTheManifestWithAndWithoutZ()
        {
            // 5000000000 is above the int range, so Size must add up as a long: 5000000000 + 3 =
            // 5000000003. The second file has no z and should read as 0.
            Manifest m = Net.Parse("{\"version\":\"2.1\",\"files\":[{\"p\":\"a/b.txt\",\"s\":5000000000,\"h\":\"ab\",\"z\":7},{\"p\":\"c\",\"s\":3,\"h\":\"cd\"}]}");
            Assert.Equal("2.1", m.version);
            Assert.Equal(new[] { "a/b.txt", "c" }, m.files.ConvertAll(f => f.p));
            Assert.Equal(5000000003L, m.Size);
            Assert.Equal(7, m.files[0].z);
            Assert.Equal(0, m.files[1].z);
            // Truncated JSON and a manifest without a version are both expected to throw.
            Assert.ThrowsAny<Exception>(() => Net.Parse("{\"version\":\"1\",\"files\":["));
            Assert.ThrowsAny<Exception>(() => Net.Parse("{\"files\":[]}"));
        }

        [Fact]
        public void InstalledRecordReadsBackAndAMissingOrBrokenOneIsNone()
        {
            string dir = Path.Combine(Path.GetTempPath(), "elsewild-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // An empty folder gives null. So does the broken record below, rather than an
                // exception.
                Assert.Null(Installed.Read(dir));
                Installed.Write(dir, Net.Parse("{\"version\":\"3\",\"files\":[{\"p\":\"x\",\"s\":1,\"h\":\"00\",\"z\":2}]}"));
                Manifest m = Installed.Read(dir);
                Assert.Equal("3", m.version);
                Assert.Equal(2, m.files[0].z);
                File.WriteAllText(Path.Combine(dir, "installed.json"), "{broken");
                Assert.Null(Installed.Read(dir));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void QuoteDropsEmbeddedQuotes()
        {
            // The embedded quote is removed and the whole path is wrapped in quotes.
            Assert.Equal("\"C:\\My Games\\x\"", App.Q("C:\\My \"Games\\x\""));
        }

        [Fact]
        public void CountingPassesReadsOnAndCountsThem()
        {
            var counts = new System.Collections.Generic.List<int>();
            byte[] buf = new byte[8];
            using (var c = new Counting(new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }), counts.Add))
            {
                // A read asking for 5 past the end returns the 2 bytes left, and the final read
                // returns 0. The callback sees 3 and 2 but not the 0.
                Assert.Equal(3, c.Read(buf, 0, 3));
                Assert.Equal(2, c.Read(buf, 3, 5));
                Assert.Equal(0, c.Read(buf, 5, 3));
            }
            Assert.Equal(new[] { 3, 2 }, counts);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0, 0, 0 }, buf);
        }

        [Fact]
        public void UnderKeepsListedPathsInsideTheFolder()
        {
            MethodInfo under = typeof(Win).GetMethod("Under", BindingFlags.NonPublic | BindingFlags.Static);
            string dir = Path.Combine(Path.GetTempPath(), "Elsewild");
            Func<string, string> at = p => (string)under.Invoke(null, new object[] { dir, p });
            Assert.Equal(Path.Combine(dir, "data", "a.pak"), at("data/a.pak"));
            // A sibling folder that only shares the name prefix, Elsewild2, must be refused just
            // like a plain ../ path. data/../b is kept, since it resolves back inside.
            Assert.Null(at("../outside.txt"));
            Assert.Null(at("../Elsewild2/a.pak"));
            Assert.Equal(Path.Combine(dir, "b"), at("data/../b"));
        }
    }
}
