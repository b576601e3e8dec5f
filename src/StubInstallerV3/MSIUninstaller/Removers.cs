/*
 * Removes what an MSI product leaves behind, either after a Windows Installer uninstall or in
 * place of one. RapidProductRegistryRemove2 deletes the product's registration keys, named by the
 * packed product code, under HKLM, HKCR and HKCU. RegistryNFileCleanUp gathers candidate paths
 * from the product's component key paths and its Add/Remove Programs entries. BackupFiles sorts
 * those paths into files and registry values and records the ones that exist in the shared Cache
 * lists, which the two Delete methods then act on. Registry lookups are repeated under
 * WOW6432Node, and every delete is skipped when readOnly is true, leaving only log lines.
 */
using StubInstallerV3.MSIUninstaller.Models;
using StubInstallerV3.MSIUninstaller.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using StubInstallerV3.MSIUninstaller.System;

namespace StubInstallerV3.MSIUninstaller
{

    public static class Removers
    {
        /// <summary>
        /// Taken from C:\Windows\MSIZap.exe /p:
        /// Invalid chars removed to prevent path exceptions
        /// </summary>
        public static void RapidProductRegistryRemove2(string ProductCode, bool readOnly)
        {

            Log.Info("RapidProductRegistryRemove2 started");
            // The packed code names the product's key in all three locations below; an empty
            // result skips every deletion and logs only the start and end lines.
            string CompressedCode = GUIDUtilities.CompressGUID(ProductCode);
            if (!string.IsNullOrEmpty(CompressedCode))
            {
                try
                {
                    // Each subkey of UserData stands for one user SID, so the product's key is
                    // checked and removed under every listed user.
                    var key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Userdata\";
                    using (var rootKey = Registry.LocalMachine.OpenSubKey(key, true))
                    {
                        if (rootKey != null)
                        {
                            foreach (var name in rootKey.GetSubKeyNames())
                            {
                                // The subkey is opened only to test that it exists; the delete
                                // goes through the writable parent key.
                                var subkeyName = name + @"\Products\" + CompressedCode;
                                using var subkey = rootKey.OpenSubKey(subkeyName);
                                if (subkey != null)
                                {
                                    Log.Info("deleting HKLM:" + key + subkeyName);

                                    if (!readOnly)
                                        rootKey.DeleteSubKeyTree(subkeyName);
                                }
                            }
                        }
                    }

                    // The same packed name is then removed from HKCR and from the current user's
                    // hive. All three locations share one try block, so an exception in an earlier
                    // location skips the later ones.
                    key = @"Installer\Products\";
                    using (var rootKey = Registry.ClassesRoot.OpenSubKey(key, true))
                    {
                        if (rootKey != null)
                        {
                            string subkeyName = CompressedCode;
                            using var subkey = rootKey.OpenSubKey(subkeyName);
                            if (subkey != null)
                            {
                                Log.Info("deleting HKCR:" + key + subkeyName);

                                if (!readOnly)
                                    rootKey.DeleteSubKeyTree(subkeyName);
                            }
                        }
                    }

                    key = @"Software\Microsoft\Installer\Products\";
                    using (var rootKey = Registry.CurrentUser.OpenSubKey(key, true))
                    {
                        if (rootKey != null)
                        {
                            string subkeyName = CompressedCode;
                            using var subkey = rootKey.OpenSubKey(subkeyName);
                            if (subkey != null)
                            {
                                Log.Info("deleting HKCU:" + key + subkeyName);

                                if (!readOnly)
                                    rootKey.DeleteSubKeyTree(subkeyName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            Log.Info("RapidProductRegistryRemove2 completed");

        }
        /// <summary>
        /// readOnly defaults to true, so a caller that omits it only logs. Candidates are the
        /// component key paths from GetComponentPath, which leaves out folders ending in a
        /// backslash and components shared with other products, plus the Add/Remove Programs
        /// values. BackupFiles has to run first, because the two delete steps act only on what it
        /// put into the Cache, with files deleted before registry values.
        /// </summary>
        public static void RegistryNFileCleanUp(string ProductCode, string ProductName, string DateTimeRun, bool readOnly = true)
        {
            Log.Info("RegistryNFileCleanUp started");
            try
            {
                var regItems = new ArrayList();
                regItems = MSIService.GetComponentPath(ProductCode);
                regItems.AddRange(ARPEntries(ProductCode, ProductName));
                if (regItems != null)
                {
                    Log.Info("Items for consideration: ");
                    foreach (var item in regItems)
                    {
                        Log.Info(item.ToString());
                    }
                    BackupFiles(regItems, ProductCode);
                    DeleteFilesFromCache(ProductCode, readOnly);
                    DeleteRegistryKeysFromCache(ProductCode, readOnly);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Log.Info("RegistryNFileCleanUp completed");
        }
        public static void BackupFiles(ArrayList Items, string ProductCode)
        {
            // The loop casts each entry to string outside the try, so a non-string entry ends the
            // whole loop with an exception.
            foreach (string item in Items)
            {
                try
                {
                    // Items of two characters or fewer are ignored. A leading digit or "-1" marks
                    // a registry path in numbered-root form, such as 02:\SOFTWARE\Foo\Bar. Any
                    // other item is treated as a file path and is recorded only if it exists.
                    if (!string.IsNullOrEmpty(item) && item.Length > 2)
                    {
                        if (!item.Substring(0, 1).All(char.IsNumber) && !item.StartsWith("-1"))
                        {
                            // C:\App\x.dll becomes $DirectoryPath\FileBackup\C\App\x.dll; the
                            // string is not interpolated, so $DirectoryPath stays as literal text.
                            var FileDestination = @"$DirectoryPath\FileBackup\" + item.Replace(":", "");
                            if (PowerShell.TestPath(item))
                            {
                                var versionInfo = FileVersionInfo.GetVersionInfo(@"" + item);
                                WriteFilesToCache(versionInfo.InternalName, versionInfo.FileVersion, item, FileDestination);
                            }

                        }
                        else
                        {
                            BackUpRegistry(item, false, ProductCode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }


        }
        /// <summary>
        /// Turns a numbered-root registry path into a hive-prefixed path, splits it into a key and
        /// a value name, and records the value in the Cache for the native view and for the
        /// WOW6432Node view wherever it exists.
        /// </summary>
        public static void BackUpRegistry(string Item, bool DeleteParent, string ProductCode)
        {
            try
            {
                // The first two characters select the hive: 00 to 03 and 20 to 23 both map to
                // HKCR, HKCU, HKLM and HKU in that order. For "-1" the product's AssignmentType
                // decides: 0 gives HKCU, and anything else, including "Unknown" on a failed
                // lookup, gives HKLM. Any other prefix is left unchanged.
                switch (Item.Substring(0, 2))
                {
                    case "-1":
                        var keyType = MSIService.GetMSIProductInformation(ProductCode, "AssignmentType");
                        switch (keyType)
                        {
                            case "0":
                                Item = Item.Replace(@"-1:", @"HKCU:");
                                break;
                            case "1":
                                Item = Item.Replace(@"-1:", @"HKLM:");
                                break;
                            default:
                                Item = Item.Replace(@"-1:", @"HKLM:");
                                break;
                        }
                        break;

                    case "00":
                        Item = Item.Replace(@"00:", @"HKCR:");
                        break;
                    case "01":
                        Item = Item.Replace(@"01:", @"HKCU:");
                        break;
                    case "02":
                        Item = Item.Replace(@"02:", @"HKLM:");
                        break;
                    case "03":
                        Item = Item.Replace(@"03:", @"HKU:");
                        break;
                    case "20":
                        Item = Item.Replace(@"20:", @"HKCR:");
                        break;
                    case "21":
                        Item = Item.Replace(@"21:", @"HKCU:");
                        break;
                    case "22":
                        Item = Item.Replace(@"22:", @"HKLM:");
                        break;
                    case "23":
                        Item = Item.Replace(@"23:", @"HKU:");
                        break;
                }
                // The last backslash separates the key from the value name: HKLM:\SOFTWARE\Foo\Bar
                // gives key HKLM:\SOFTWARE\Foo and value Bar. An item with no backslash throws
                // here, and the exception is only logged.
                var RegRoot = Item.Substring(0, Item.LastIndexOf(@"\"));
                var RegValue = Item.Substring(Item.LastIndexOf(@"\") + 1, Item.Length - Item.LastIndexOf(@"\") - 1);
                bool exist = CheckRegistryValueExists(RegRoot, RegValue);
                string RegType = "";
                // When that split finds nothing, the value name may itself contain backslashes, so
                // splits are tried from the leftmost backslash rightwards. HKLM:\A\B\C is tried as
                // HKLM:\ with A\B\C, then HKLM:\A\ with B\C, then HKLM:\A\B\ with C, stopping at
                // the first that exists or when no backslash is left.
                if (!exist)
                {
                    //In this case we're dealing with a string that looks like a registry key path
                    bool loop = true;
                    int priorindex = 0;
                    int currentindex = Item.IndexOf(@"\", priorindex) + 1;
                    while (loop)
                    {
                        var checkRegRoot = Item.Substring(0, currentindex);
                        var checkRegValue = Item.Substring(currentindex, Item.Length - currentindex);
                        exist = CheckRegistryValueExists(checkRegRoot, checkRegValue);

                        if (!exist)
                        {
                            priorindex = currentindex;
                            currentindex = Item.IndexOf(@"\", priorindex) + 1;
                            if (currentindex == 0 || checkRegRoot == "")
                            {
                                loop = false;
                            }
                        }
                        else
                        {
                            loop = false;
                            RegRoot = checkRegRoot;
                            RegValue = checkRegValue;
                            RegType = RegistryService.GetType(Item.Substring(0, Item.IndexOf(":")),
                                RegRoot.Substring(RegRoot.IndexOf(":") + 2), RegValue);
                        }
                    }
                }
                // The value is looked up twice, once as given and once with software\ and HKCR:
                // redirected to WOW6432Node, and a copy is recorded for each view where GetType
                // returns something other than "NA". The hive argument is the text before the
                // colon, and the key path starts two characters after it, skipping ":\". The
                // redirected root is lowercased so the software\ replacement matches any case, and
                // it is stored in that lowercased form.
                if (exist)
                {

                    //check for shim registry; check the 32bit registry if not exist.
                    RegType = "NA";
                    RegType = RegistryService.GetType(Item.Substring(0, Item.IndexOf(":")), RegRoot.Substring(RegRoot.IndexOf(":") + 2), RegValue);
                    if (RegType != "NA")
                    {
                        WriteRegistryToCache(RegType, RegRoot, RegValue, DeleteParent);
                    }


                    RegType = "NA";
                    RegRoot = RegRoot.ToLower();
                    RegRoot = RegRoot.Replace(@"software\", @"software\wow6432node\");
                    RegRoot = RegRoot.Replace(@"HKCR:", @"HKCR:\WOW6432node\");
                    RegRoot = RegRoot.Replace(@"hkcr:", @"HKCR:\WOW6432node\");
                    RegType = RegistryService.GetType(Item.Substring(0, Item.IndexOf(":")),
                                RegRoot.Substring(RegRoot.IndexOf(":") + 2), RegValue);
                    if (RegType != "NA")
                    {
                        WriteRegistryToCache(RegType, RegRoot, RegValue, DeleteParent);
                    }


                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// FileName receives the version resource's internal name, while FileBackupLocation
        /// receives the file's actual path, which is the path DeleteFilesFromCache later deletes.
        /// </summary>
        public static void WriteFilesToCache(string FileNamePath, string FileVersion, string FileBackupLocation, string FileDestination)
        {
            //add to FileItems collection to pass to ps1
            var FileItem = new FileItem()
            {
                FileName = FileNamePath,
                FileVersion = FileVersion,
                FileBackupLocation = FileBackupLocation,
                FileDestination = FileDestination
            };
            Cache.FileItems.Add(FileItem);

        }
        /// <summary>
        /// Reads the value's current data as text and adds a RegistryItem to the Cache. MultiString
        /// parts are joined with semicolons, and Binary bytes are written as decimal numbers
        /// separated by commas, so {0x0A, 0xFF} becomes "10,255"; Math.Max stops an empty array
        /// from making Substring throw. If the key does not open, nothing is recorded, and an
        /// exception such as one from a null value is logged and the item skipped.
        /// </summary>
        public static void WriteRegistryToCache(string RegistryType, string RegRoot, string RegValue, bool DeleteParent)
        {
            try
            {
                string RegData = "";
                using (var key = RegistryService.OpenKey(RegRoot, true))
                {
                    if (key != null)
                    {
                        //go get the registry data and record and delete
                        switch (RegistryType)
                        {
                            case "String":
                                RegData = key.GetValue(RegValue).ToString();
                                break;
                            case "MultiString":
                                string[] MValues = (string[])key.GetValue(RegValue);
                                for (int i = 0; i < MValues.Length; i++)
                                {
                                    var RegvalueItem = MValues[i];
                                    RegData = RegData + RegvalueItem + ";";
                                }
                                RegData = RegData.Substring(0, Math.Max(0, RegData.Length - 1));
                                break;
                            case "Binary":
                                byte[] BValues = (byte[])key.GetValue(RegValue);
                                for (int i = 0; i < BValues.Length; i++)
                                {
                                    var RegvalueItem = BValues[i];
                                    RegData = RegData + RegvalueItem + ",";
                                }
                                RegData = RegData.Substring(0, Math.Max(0, RegData.Length - 1));
                                break;
                            default:
                                //for all other types just try to cast them
                                RegData = key.GetValue(RegValue).ToString();
                                break;
                        }

                        var RegistryItem = new RegistryItem()
                        {
                            RegistryHive = RegRoot,
                            RegistryDeleteParent = DeleteParent,
                            RegistryType = RegistryType,
                            RegistryName = RegValue,
                            RegistryValue = RegData
                        };
                        Cache.RegistryItems.Add(RegistryItem);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Returns true if the value exists in the native view or, failing that, at the WOW6432Node
        /// path. For example, HKLM:\SOFTWARE\Foo is retried as hklm:\software\wow6432node\foo. A
        /// path containing neither software\ nor hkcr:\ is simply checked again in lowercase.
        /// </summary>
        public static bool CheckRegistryValueExists(string RegRoot, string RegValue)
        {
            bool exist = false;
            using (var key = RegistryService.OpenKey(RegRoot, false))
            {
                exist = key != null && key.GetValue(RegValue) != null;
            }

            if (!exist)
            {
                //check to see if it's a 32bit application here
                RegRoot = RegRoot.ToLower();
                RegValue = RegValue.ToLower();
                RegRoot = RegRoot.Replace(@"software\", @"software\wow6432node\");
                RegRoot = RegRoot.Replace(@"hkcr:\", @"hkcr:\wow6432node\");
                using (var key = RegistryService.OpenKey(RegRoot, false))
                {
                    exist = key != null && key.GetValue(RegValue) != null;
                }
            }

            return exist;
        }
        /// <summary>
        /// When DeleteParent is true, the whole key is removed through PowerShell.DelKey; otherwise
        /// only the named value is removed. In readOnly mode Results stays empty, so each log line
        /// shows the target with no result text. Each item has its own try, so one failure does not
        /// stop the rest.
        /// </summary>
        public static void DeleteRegistryKeysFromCache(string ProductCode, bool readOnly)
        {
            string Results = "";
            foreach (var RegistryItem in Cache.RegistryItems)
            {
                try
                {
                    if (RegistryItem.RegistryDeleteParent)
                    {
                        if (!readOnly)
                            Results = PowerShell.DelKey(RegistryItem.RegistryHive);
                    }
                    else
                    {
                        if (!readOnly)
                            Results = PowerShell.RemItemProp(RegistryItem.RegistryHive, RegistryItem.RegistryName);
                    }
                    Log.Info("delete " + RegistryItem.RegistryHive + " " + @"\" + " " + RegistryItem.RegistryName + " : " + Results);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }

        }
        /// <summary>
        /// Deletes each recorded file at its FileBackupLocation; files that no longer exist are
        /// skipped without a log line.
        /// </summary>
        public static void DeleteFilesFromCache(string ProductCode, bool readOnly)
        {
            foreach (var fileItem in Cache.FileItems)
            {
                try
                {
                    if (File.Exists(fileItem.FileBackupLocation))
                    {
                        Log.Info("Deleting " + fileItem.FileBackupLocation);
                        if (!readOnly)
                            File.Delete(fileItem.FileBackupLocation);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
        }
        /// <summary>
        /// Collects Add/Remove Programs value paths from HKLM's Uninstall key. A subkey named after
        /// the product name is used directly; otherwise the subkeys are searched by DisplayName. A
        /// subkey named after the product code is added as well, and an empty product name returns
        /// an empty list without any lookup.
        /// </summary>
        public static ArrayList ARPEntries(string ProductCode, string ProductName)
        {
            var ARPRegItesm = new ArrayList();
            if (ProductName.Length > 0)
            {
                var ARPOld = @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
                string ARPUninstall = ARPOld + ProductName;
                if (!PowerShell.TestPath(ARPUninstall))
                {
                    var additionalItems = ARPFindDisplayName(ARPOld, ProductName);
                    if (additionalItems != null)
                        ARPRegItesm.AddRange(additionalItems);
                }
                else
                {
                    ARPRegItesm.AddRange(ShimRegistryCollection(ARPUninstall));
                }
                if (PowerShell.TestPath(ARPOld + ProductCode))
                {
                    ARPRegItesm.AddRange(ShimRegistryCollection(ARPOld + ProductCode));
                }
            }
            return ARPRegItesm;

        }
        /// <summary>
        /// Strips the HKLM:\ prefix so the path is relative to LocalMachine, then returns the
        /// values of the first subkey whose DisplayName equals the product name exactly. Returns
        /// null when the key is missing or no subkey matches.
        /// </summary>
        public static ArrayList ARPFindDisplayName(string ARPUninstall, string ProductName)
        {
            ARPUninstall = ARPUninstall.Replace("HKLM:\\", "");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ARPUninstall, true))
            {
                if (key != null)
                {
                    foreach (var subkeyName in key.GetSubKeyNames())
                    {
                        using var subkey = key.OpenSubKey(subkeyName);
                        if (subkey != null)
                        {
                            if ((string)subkey.GetValue("DisplayName", "") == ProductName)
                            {
                                // Subkey names come back without their parent path, so the full
                                // path is rebuilt with the HKLM:\ prefix.
                                return ShimRegistryCollection(@"HKLM:\" + ARPUninstall + subkeyName);
                            }
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Lists each value of the key as a path of the form key\valuename. It then splits the
        /// PowerShell.DirRecurse output on single spaces, treats each piece as a nested key path,
        /// and adds that key's values in the same form.
        /// </summary>
        public static ArrayList ShimLoop(string RegistryRoot)
        {

            var items = new ArrayList();
            RegistryRoot = RegistryService.RegistryHiveReplace(RegistryRoot);
            using (var key = RegistryService.OpenKey(RegistryRoot, false))
            {
                if (key != null)
                {
                    //find all of the properties
                    foreach (var ValueName in key.GetValueNames())
                    {

                        // Removes every "@{" and "}" and then trims, so a value named "@{Foo}" is
                        // listed as Foo.
                        var ValueNameWithoutPowerShellHack = ValueName.Replace("@{", "");
                        ValueNameWithoutPowerShellHack = ValueNameWithoutPowerShellHack.Replace("}", "");
                        items.Add(RegistryService.RegistryHiveReplaceShim(RegistryRoot) + @"\" + ValueNameWithoutPowerShellHack.Trim());
                    }
                    //Call powershell to get the rest of the vlaue..
                    string results = PowerShell.DirRecurse(RegistryRoot);
                    if (!string.IsNullOrEmpty(results))
                    {
                        foreach (var regitem in results.Split(new string[] { " " }, StringSplitOptions.None))
                        {
                            using (var nestedkey = RegistryService.OpenKey(regitem, false))
                            {
                                if (nestedkey != null)
                                {
                                    foreach (var ValueName in nestedkey.GetValueNames())
                                    {
                                        items.Add(RegistryService.RegistryHiveReplaceShim(regitem) + @"\" + ValueName.Trim());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return items;
        }
        /// <summary>
        /// Combines ShimLoop's results for the key as given and for its WOW6432Node counterpart,
        /// native entries first; a null or empty key returns an empty list.
        /// </summary>
        public static ArrayList ShimRegistryCollection(string Registrykey)
        {
            var shimLoop = new ArrayList();
            if (!string.IsNullOrEmpty(Registrykey))
            {
                var RegistryRoot = RegistryService.RegistryHiveReplace(Registrykey);
                var resultTemp = ShimLoop(RegistryRoot);
                if (resultTemp.Count > 0)
                    shimLoop.AddRange(resultTemp);
                resultTemp = ShimLoop(RegistryService.RegistryHiveReplace(RegistryRoot.ToLower()
                    .Replace(@"software\", @"software\wow6432node\")
                    .Replace(@"HKCR:",@"HKCR:\WOW6432node\")
                    .Replace(@"hkcr:", @"HKCR:\WOW6432node\")
                    ));
                if (resultTemp.Count > 0)
                    shimLoop.AddRange(resultTemp);
            }

            return shimLoop;
        }

    }
}
