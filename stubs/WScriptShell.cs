// Stand-in for the Windows shell's WScript.Shell (no COM under Mono): a shortcut is saved as text lines.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }
    }

    public class Shortcut
    {
        internal string FullName;
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FullName)));
            File.WriteAllLines(FullName, new[] { TargetPath, Arguments, WorkingDirectory, IconLocation, Description });
        }
    }
}
