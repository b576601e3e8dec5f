/*
 * Plain data record for one file: its name, version, backup location and destination, each
 * defaulting to an empty string rather than null.
 */
namespace StubInstallerV3.MSIUninstaller.Models
{
    public class FileItem
    {
        public string FileName { get; set; } = string.Empty;
        public string FileVersion { get; set; } = string.Empty;
        public string FileBackupLocation { get; set; } = string.Empty;
        public string FileDestination { get; set; } = string.Empty;
    }
}
