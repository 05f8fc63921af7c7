/*
 * The machine's drives, each with whether its root folder is compressed.
 */
using System.IO;
using System.Linq;

namespace Brabenia.TimeCard.InstallerLib.Utils
{
    public class SmarterDriveInfo
    {
        public string Name { get; private set; }
        public bool DriveCompressed { get; private set; }

        public static SmarterDriveInfo[] GetDrives() => DriveInfo.GetDrives().Select(drive => new SmarterDriveInfo
        {
            Name = drive.Name,
            DriveCompressed = drive.RootDirectory.Attributes.HasFlag(FileAttributes.Compressed)
        }).ToArray();
    }
}
