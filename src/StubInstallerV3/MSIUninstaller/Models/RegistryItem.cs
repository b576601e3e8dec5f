/*
 * Plain data record for one registry entry, holding hive, type, name and value as strings that
 * default to empty, plus a RegistryDeleteParent flag.
 */
namespace StubInstallerV3.MSIUninstaller.Models
{
    public class RegistryItem
    {
        public string RegistryHive { get; set; } = string.Empty;
        public string RegistryType { get; set; } = string.Empty;
        public string RegistryName { get; set; } = string.Empty;
        public string RegistryValue { get; set; } = string.Empty;
        public bool RegistryDeleteParent { get; set; }
    }
}
