// Stand-in for the WScript.Shell COM object, which Mono does not have: CreateShortcut gives a link
// whose Save writes the link's values to its path as "Name=value" lines.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Link CreateShortcut(string path) { return new Link { Path = path }; }
    }

    public class Link
    {
        public string Path { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(Path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
