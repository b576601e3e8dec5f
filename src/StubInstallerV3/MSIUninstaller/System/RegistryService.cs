/*
 * Reads and addresses registry keys for the uninstaller. GetType opens a key through the Win32 API
 * and reports the stored type name of one value, using RegHive to map a short hive name and
 * RegValueType to name the type code. RegistryHiveReplace rewrites full hive names to drive-style
 * prefixes, which OpenKey then resolves to a Microsoft.Win32 RegistryKey. RegistryHiveReplaceShim
 * rewrites both spellings to numeric prefixes.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace StubInstallerV3.MSIUninstaller.System
{
    public class RegistryService
    {
        /// <summary>
        /// Access masks passed to RegOpenKeyEx; GetType ORs a caller-supplied flag into ReadKey.
        /// </summary>
        private enum RegistryRights
        {
            ReadKey = 131097,
            WriteKey = 131078
        }

        /// <summary>
        /// Binds the ANSI entry point, so the buffer is marshalled as single-byte characters.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExA")]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, out int lpType, StringBuilder lpData, ref int lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(RegistryHive hKey, string subKey, int ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegCloseKey(IntPtr hKey);

        private static RegistryHive RegHive(string szRegHive)
        {
            // Unrecognised or null names fall back to LocalMachine, so a mistyped hive queries
            // HKLM instead of failing.
            return szRegHive switch
            {
                "HKLM" => RegistryHive.LocalMachine,
                "HKCR" => RegistryHive.ClassesRoot,
                "HKCU" => RegistryHive.CurrentUser,
                "HKU" => RegistryHive.Users,
                _ => RegistryHive.LocalMachine,
            };
        }

        private static string RegValueType(int iRegType)
        {
            string result = "REG_NONE";
            // The names match RegistryValueKind members where one exists. Codes 4 and 5 both give
            // DWord, and any code outside 0 to 7 gives REG_NONE.
            switch (iRegType)
            {
                case 0:
                    result = "REG_NONE";
                    break;
                case 1:
                    result = "String";
                    break;
                case 2:
                    result = "ExpandString";
                    break;
                case 3:
                    result = "Binary";
                    break;
                case 4:
                    result = "DWord";
                    break;
                case 5:
                    result = "DWord";
                    break;
                case 6:
                    result = "REG_LINK";
                    break;
                case 7:
                    result = "MultiString";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns "NA" when the key cannot be opened or the query ends in any code other than
        /// success or more data. iWow is ORed into the access mask, so 0 keeps the default registry
        /// view.
        /// </summary>
        public static string GetType(string szHive, string szRegRoot, string szRegValue, int iWow = 0)
        {
            IntPtr hKey = IntPtr.Zero;
            int lpType = 0;
            int lpcbData = 0;
            string result = "NA";
            int openResult = RegOpenKeyEx(RegHive(szHive), szRegRoot, 0, (int)RegistryRights.ReadKey | iWow, out hKey);
            if (openResult == 0)
            {
                // The buffer starts at 10 and grows by one after each more-data reply until the
                // query succeeds, so a 200-byte value takes 191 calls.
                int bufferSize = 10;
                int queryResult = 0;
                bool done = false;
                while (!done)
                {
                    StringBuilder stringBuilder = new StringBuilder(bufferSize);
                    lpcbData = bufferSize;
                    try
                    {
                        queryResult = RegQueryValueEx(hKey, szRegValue, 0, out lpType, stringBuilder, ref lpcbData);
                    }
                    catch { }

                    // ErrorMoreData means the buffer was too small, so the loop retries with a
                    // larger one.
                    if (queryResult == MSIServiceResult.ErrorMoreData)
                    {
                        bufferSize++;
                        continue;
                    }

                    if (queryResult == 0)
                    {
                        stringBuilder.ToString();
                        // Only the type is used; the data read into the buffer is discarded.
                        result = RegValueType(lpType);
                        done = true;
                        stringBuilder.Remove(0, stringBuilder.Length);
                        continue;
                    }

                    done = true;
                    stringBuilder.Remove(0, stringBuilder.Length);
                }

                // Closed only on the path where the open succeeded, since hKey holds no open
                // handle otherwise.
                RegCloseKey(hKey);
            }

            return result;
        }

        public static string RegistryHiveReplace(string RegistryKey)
        {
            // Upper-casing first makes the match case-insensitive but also upper-cases the rest of
            // the path. For example, hkey_local_machine\Software\X becomes HKLM:\SOFTWARE\X, which
            // the registry treats as the same key.
            RegistryKey = RegistryKey.ToUpper();
            RegistryKey = RegistryKey.Replace("HKEY_LOCAL_MACHINE", "HKLM:");
            RegistryKey = RegistryKey.Replace("HKEY_CLASSES_ROOT", "HKCR:");
            RegistryKey = RegistryKey.Replace("HKEY_CURRENT_USER", "HKCU:");
            RegistryKey = RegistryKey.Replace("HKEY_USERS", "HKU:");
            return RegistryKey;
        }

        public static string RegistryHiveReplaceShim(string RegistryKey)
        {
            RegistryKey = RegistryKey.ToUpper();
            // Full names are replaced before the short drive forms, so either spelling gets the
            // same code. For example, HKEY_LOCAL_MACHINE\Run and hklm:\Run both become 02:\RUN.
            RegistryKey = RegistryKey.Replace("HKEY_CLASSES_ROOT", "00:");
            RegistryKey = RegistryKey.Replace("HKEY_CURRENT_USER", "01:");
            RegistryKey = RegistryKey.Replace("HKEY_LOCAL_MACHINE", "02:");
            RegistryKey = RegistryKey.Replace("HKEY_USERS", "03:");
            RegistryKey = RegistryKey.Replace("HKCR:", "00:");
            RegistryKey = RegistryKey.Replace("HKCU:", "01:");
            RegistryKey = RegistryKey.Replace("HKLM:", "02:");
            RegistryKey = RegistryKey.Replace("HKU:", "03:");
            return RegistryKey;
        }

        /// <summary>
        /// The prefix check is case-sensitive and must match at position 0, so callers should pass
        /// the output of RegistryHiveReplace. The prefix is stripped together with the backslash
        /// that follows it.
        /// </summary>
        public static RegistryKey OpenKey(string keyPath, bool write = false)
        {
            if (keyPath.IndexOf("HKLM:") == 0)
            {
                keyPath = keyPath.Replace("HKLM:\\", "");
                return Registry.LocalMachine.OpenSubKey(keyPath, write);
            }

            if (keyPath.IndexOf("HKCR:") == 0)
            {
                keyPath = keyPath.Replace("HKCR:\\", "");
                return Registry.ClassesRoot.OpenSubKey(keyPath, write);
            }

            if (keyPath.IndexOf("HKCU:") == 0)
            {
                keyPath = keyPath.Replace("HKCU:\\", "");
                return Registry.CurrentUser.OpenSubKey(keyPath, write);
            }

            if (keyPath.IndexOf("HKU:") == 0)
            {
                keyPath = keyPath.Replace("HKU:\\", "");
                return Registry.Users.OpenSubKey(keyPath, write);
            }

            // Null means an unknown prefix. OpenSubKey also returns null when the key does not
            // exist, so callers must check before use and dispose any key returned.
            return null;
        }
    }
}
