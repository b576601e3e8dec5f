/*
 * Reads, writes and deletes registry keys and values under a given hive, opening the hive in the
 * 64-bit view on a 64-bit operating system and the 32-bit view otherwise. GetKey, GetValue and
 * SetKey choose the view through GetRegistryView, and DeleteKey goes through GetKey.
 * GetRegistryView consults the cached Is64BitOperatingSystem flag. Failures are written to the
 * console and swallowed, so callers get a default value or no effect instead of an exception.
 */
using Microsoft.Win32;
using System;

namespace StubInstaller
{
    public class Reg
    {
        /// <summary>
        /// Stays null until the property is first read, then holds the cached result.
        /// </summary>
        private static bool? _is64BitOperatingSystem;
        public static bool Is64BitOperatingSystem
        {
            get
            {
                if (!_is64BitOperatingSystem.HasValue)
                {
                    _is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
                }

                return _is64BitOperatingSystem.Value;
            }
        }

        /// <summary>
        /// isValue chooses DeleteValue instead of DeleteSubKeyTree. Both calls pass false, so a
        /// name that does not exist is not an error. A SecurityException is dropped silently, and
        /// other exceptions are logged.
        /// </summary>
        public static void DeleteKey(RegistryHive registryHive, string key, string subKeyOrValue, bool isValue = false)
        {
            try
            {
                using (RegistryKey theKey = GetKey(registryHive, key))
                {
                    if (theKey == null) return;
                    if (isValue)
                    {
                        theKey.DeleteValue(subKeyOrValue, false);
                        return;
                    }
                    theKey.DeleteSubKeyTree(subKeyOrValue, false);
                }
            }
            catch (System.Security.SecurityException) { }
            catch (Exception ex)
            {
                Console.WriteLine("DeleteKey: Registry key " + key + " cannot be accessed. " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the key writable and returns null if it does not exist. The caller must dispose
        /// the returned key.
        /// </summary>
        public static Microsoft.Win32.RegistryKey GetKey(RegistryHive registryHive, string key)
        {
            return Microsoft.Win32.RegistryKey.OpenBaseKey(registryHive, GetRegistryView()).OpenSubKey(key, true);
        }

        public static object GetValue(RegistryHive registryHive, string key, string subKey, string defaultValue)
        {
            try
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(registryHive, GetRegistryView()).OpenSubKey(key, false))
                {
                    if (registryKey != null)
                    {
                        return registryKey.GetValue(subKey, defaultValue) ?? defaultValue;
                    }
                    return defaultValue;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Registry value for " + key + "->" + subKey + " cannot be read. " + ex.Message);
                return defaultValue;
            }
        }

        public static void SetKey(RegistryHive registryHive, string key, string subKey, object value, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            try
            {
                // CreateSubKey opens the key, or creates it along with any missing parents, so a
                // value can be set under a new path without creating the key first.
                using (RegistryKey theKey = RegistryKey.OpenBaseKey(registryHive, GetRegistryView()).CreateSubKey(key))
                {
                    if (theKey != null)
                    {
                        theKey.SetValue(subKey, value, valueKind);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Key " + key + " cannot be set. " + ex.Message);
            }
        }

        private static RegistryView GetRegistryView()
        {
            if (!Is64BitOperatingSystem)
            {
                return RegistryView.Registry32;
            }
            return RegistryView.Registry64;
        }
    }
}
