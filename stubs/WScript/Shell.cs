// Stand-in for Windows' WScript.Shell COM object, which Mono lacks: a shortcut's Save() writes its
// values at its path as plain text lines. Mono finds this assembly through MONO_PATH.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut { path = path };
        }
    }

    public class Shortcut
    {
        internal string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            // A Windows profile always has its Desktop; a fresh Linux home may not.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, new[]
            {
                "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation, "Description=" + Description,
            });
        }
    }
}
