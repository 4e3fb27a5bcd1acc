// Stand-in for the Windows Script Host Object Model (COM library IWshRuntimeLibrary), which Mono
// can't activate: Save() writes the shortcut at its path as a small text file of its properties.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string TargetPath { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// Any extension works here; WshShell itself rejects paths not ending .lnk or .url.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string _fullName;

        public WshShortcut(string fullName)
        {
            _fullName = fullName;
        }

        public string Description { get; set; }
        public string WorkingDirectory { get; set; }
        public string TargetPath { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_fullName));
            File.WriteAllLines(_fullName, new[]
            {
                "Description=" + Description,
                "WorkingDirectory=" + WorkingDirectory,
                "TargetPath=" + TargetPath,
                "IconLocation=" + IconLocation,
            });
        }
    }
}
