/*
 * Stand-in for IWshRuntimeLibrary (the Windows Script Host COM library), which is not available
 * here. CreateShortcut gives a shortcut whose Save() writes a Shell Link (.lnk) file to its path,
 * holding the target as relative path, the arguments, working folder, description, icon and
 * window style. Only the members that the installer calls exist.
 */
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Arguments { get; set; }
        string TargetPath { get; set; }
        int WindowStyle { get; set; }
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink) => new WshShortcut(pathLink);
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string _path;
        public WshShortcut(string path) { _path = path; }
        public string Arguments { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public int WindowStyle { get; set; } = 1;
        public string Description { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string IconLocation { get; set; } = "";

        public void Save()
        {
            using (var writer = new BinaryWriter(File.Create(_path)))
            {
                // ShellLinkHeader: size, CLSID, flags (HasName, HasRelativePath, HasWorkingDir,
                // HasArguments, HasIconLocation, IsUnicode), attributes, times, size, icon, show.
                writer.Write(0x4C);
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(0x04 | 0x08 | 0x10 | 0x20 | 0x40 | 0x80);
                writer.Write(0);
                writer.Write(new byte[24]);
                writer.Write(0);
                writer.Write(0);
                writer.Write(WindowStyle);
                writer.Write(new byte[12]);
                foreach (var text in new[] { Description, TargetPath, WorkingDirectory, Arguments, IconLocation })
                {
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }
                writer.Write(0);
            }
        }
    }
}
