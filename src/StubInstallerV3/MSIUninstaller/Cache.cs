/*
 * Holds the file and registry entries gathered for one product's cleanup in shared static lists,
 * which Clear replaces with fresh empty lists.
 */
using System.Collections.Generic;
using StubInstallerV3.MSIUninstaller.Models;

namespace StubInstallerV3.MSIUninstaller
{
    public static class Cache
    {
        public static List<FileItem> FileItems { get; set; } = new List<FileItem>();
        public static List<RegistryItem> RegistryItems { get; set; } = new List<RegistryItem>();
        public static void Clear()
        {
            FileItems = new List<FileItem>();
            RegistryItems = new List<RegistryItem>();
        }
    }
}
