// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which has no COM here:
// a shortcut is saved as plain Name=value lines to the path that it was created with.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new IWshShortcut(PathLink);
        }
    }

    public class IWshShortcut
    {
        private readonly string FullName;

        public IWshShortcut(string PathLink)
        {
            FullName = PathLink;
        }

        public string Arguments { get; set; }
        public string TargetPath { get; set; }
        public int WindowStyle { get; set; }
        public string Description { get; set; }
        public string WorkingDirectory { get; set; }

        public void Save()
        {
            File.WriteAllLines(FullName, new[]
            {
                "Arguments=" + Arguments,
                "TargetPath=" + TargetPath,
                "WindowStyle=" + WindowStyle,
                "Description=" + Description,
                "WorkingDirectory=" + WorkingDirectory
            });
        }
    }
}
