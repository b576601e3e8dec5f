/*
 * Collects the installed MSI products that belong to EvroRia or the Remediator and removes each
 * one. CompleteMSIUninstall fills a dictionary keyed by product code from three sources: the
 * product codes passed in, installed products whose name contains EvroRia, and products related to
 * the two upgrade codes. UninstallProduct then removes each entry through Windows Installer and
 * the Removers cleanup. Both methods stop early without administrator rights, and readOnly is
 * passed down so that removals are only logged. GetProperty reads a product property and falls
 * back to installer registry data when Windows Installer rejects the product or property.
 */
using StubInstallerV3.MSIUninstaller.System;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace StubInstallerV3.MSIUninstaller
{
    public class MSIUninstall
    {
        /// <summary>
        /// Because the dictionary is keyed by product code, a product found by several sources is
        /// uninstalled only once, under the name from the last source that found it. An exception
        /// while gathering products ends the run, but the final log line is still written.
        /// </summary>
        public static void CompleteMSIUninstall(string productCodeTL, string upgradeCodeTL, string productCodeRemed, string upgradeCodeRemed, bool readOnly)
        {
            try
            {
                if (!IsAdministrator())
                {
                    Log.Info("Doesn't have admin privilege");
                    return;
                }

                var ProductsToUninstall = new Dictionary<string, string>();
                Log.Info("Searching for installed EvroRia MSI codes.");
                Log.Info("Known product codes:");
                // A code of ten characters or fewer, including an empty string, is skipped; a
                // braced GUID has 38 characters.
                if (productCodeTL.Length > 10)
                {
                    ProductsToUninstall[productCodeTL] = "EvroRia";
                    Log.Info("> EvroRia  -  " + productCodeTL);
                }
                if (productCodeRemed.Length > 10)
                {
                    ProductsToUninstall[productCodeRemed] = "Remediator";
                    Log.Info("> Remediator  -  " + productCodeRemed);
                }
                /* get a list of all MSI installed products whose names contain "EvroRia" */
                Log.Info("Installed program product codes where product name containes 'EvroRia':");
                foreach (Hashtable itemInfo in MSIService.LoopInstalledProducts())
                {
                    var productName = itemInfo["Name"].ToString();
                    var productCode = itemInfo["Value"].ToString();
                    // The match is case-sensitive, so a name written as "evroria" is not picked up
                    // by this loop.
                    if (productName.Trim().Contains("EvroRia"))
                    {
                        ProductsToUninstall[productCode] = productName;
                        Log.Info("> " + productName + "  -  " + productCode);
                    }
                }
                Log.Info("Installed program product codes where upgrade codes match EvroRia or Remediator uinstall codes:");
                // One builder is reused for every product name; GetProperty empties it before each
                // query and enlarges it when a name does not fit.
                var sb = new StringBuilder();
                var upgradeCodesToCheck = new List<string>();
                upgradeCodesToCheck.Add(upgradeCodeTL);
                upgradeCodesToCheck.Add(upgradeCodeRemed);
                foreach (string upgradeCode in upgradeCodesToCheck)
                {
                    // Upgrade codes skip the length check used for product codes; whatever codes
                    // are related to them, possibly none, are merged in.
                    foreach (string productCode in ListProductCodesFromUpgradeCode(upgradeCode))
                    {
                        sb.Clear();
                        // The return code is not checked, so the stored name is whatever text the
                        // builder holds after the call.
                        GetProperty(productCode, "ProductName", sb);
                        ProductsToUninstall[productCode] = sb.ToString();  // in case the previous loop missed these products
                        Log.Info(string.Format("> {0}  -  {1}", sb, productCode));
                    }
                }

                /* loops through all products and removes them */
                foreach (var productToUninstall in ProductsToUninstall)
                {
                    // Each call clears the shared Cache first, so files and registry values
                    // gathered for one product are not processed again for the next.
                    UninstallProduct(productToUninstall.Value, productToUninstall.Key, readOnly);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            Log.Info("Complete Uninstall finished");
        }

        /// <summary>
        /// Clears the Cache, checks admin rights again, and calls Windows Installer unless
        /// readOnly. RegistryNFileCleanUp always follows, and the direct registry removal runs
        /// before it when the result is not zero. Exceptions are logged and the completion line is
        /// then written.
        /// </summary>
        private static void UninstallProduct(string productName, string productCode, bool readOnly)
        {
            try
            {
                /* clears cached collections */
                Cache.Clear();

                /* run as admin */
                if (!IsAdministrator())
                {
                    Log.Info("Doesn't have admin privilege");
                    return;
                }

                Log.Info("Uninstalling " + productName + " - " + productCode);
                int res = 0;
                // Forcing 2 in readOnly mode sends control to the failure branch, so both
                // RapidProductRegistryRemove2 and RegistryNFileCleanUp run in their log-only form.
                if (readOnly)
                    res = 2; // Windows installer error for user cancel after MsiSetInternalUI silent 
                             /* logged used as a check to see if Inno was able to succssfully run msiuninstall*/
                else
                    res = MSIService.LogandUninstallProduct(productCode);
                string DateTimeRun = DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss");
                if (res == 0)
                {
                    //res ==  0 indicates MSI uninstall was sucessfull, run a clean up to clean files etc. 
                    Log.Info(string.Format("Uninstall using Windows Installer Successfull {0}", res));
                    Removers.RegistryNFileCleanUp(productCode, productName, DateTimeRun, readOnly);
                }
                else
                {
                    //uninstall was not suceessfull, log and attempt a last ditch effort to remvoe the registy keys.
                    Log.Info(string.Format("Uninstall using Windows Installer Failed {0}", res));
                    Removers.RapidProductRegistryRemove2(productCode, readOnly); //don't need to write to the logs because Inno has taken care of that.
                    Removers.RegistryNFileCleanUp(productCode, productName, DateTimeRun, readOnly);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            Log.Info("Product uninstall Completed for " + productName + " - " + productCode);

        }
        /// <summary>
        /// Checks the current process identity for the built-in Administrators role; any exception
        /// while reading the identity yields false.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity user = WindowsIdentity.GetCurrent())
                {
                    // Get the current user and see if that user is in the role
                    return new WindowsPrincipal(user).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads one product property into sbBuffer and returns the MSI result code, 0 on success
        /// or 99 after a logged exception. The first call passes the builder's capacity as the
        /// buffer size. With a default builder of capacity 16, a 20-character name returns
        /// ErrorMoreData with valueSize set to 20; the size becomes 21 to make room for the
        /// terminating null, and the call is repeated.
        /// </summary>
        public static int GetProperty(string productCode, string propertyName, StringBuilder sbBuffer)
        {
            try
            {
                int valueSize = sbBuffer.Capacity;
                sbBuffer.Length = 0; // reset any existing txt value
                int er = MSIService.MsiGetProductInfo(productCode, propertyName, sbBuffer, ref valueSize);
                if (er == MSIServiceResult.ErrorMoreData)
                {
                    valueSize++;
                    sbBuffer.EnsureCapacity(valueSize);
                    er = MSIService.MsiGetProductInfo(productCode, propertyName, sbBuffer, ref valueSize);
                }

                /* extra portion to add support for ZeroConfig products */
                if (er == MSIServiceResult.ErrorUnknownProduct || er == MSIServiceResult.ErrorUnknownProperty)
                {
                    // The registry fallback covers only ProductName and ProductVersion, read from
                    // the DisplayName and DisplayVersion values of the product's InstallProperties
                    // key under the S-1-5-18 user-data branch.
                    if (string.Compare(propertyName, "ProductVersion", StringComparison.Ordinal) == 0 || string.Compare(propertyName, "ProductName", StringComparison.Ordinal) == 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\");
                        // A malformed code makes the Guid constructor throw; the exception is
                        // logged and the method returns 99.
                        Guid guid = new Guid(productCode);
                        byte[] guidBytes = guid.ToByteArray();

                        for (int i = 0; i < guidBytes.Length; i++)
                        {
                            byte b = guidBytes[i];
                            // Swapping the two hex digits of every byte in ToByteArray's
                            // little-endian layout gives the packed form of the code. For example,
                            // {12345678-9ABC-DEF0-1234-56789ABCDEF0} becomes
                            // 87654321CBA90FED21436587A9CBED0F.
                            int hex = ((b & 0x0f) << 4) + ((b & 0xf0) >> 4);
                            sb.AppendFormat("{0:X2}", hex);
                        }
                        sb.Append(@"\InstallProperties");
                        using RegistryKey key = Registry.LocalMachine.OpenSubKey(sb.ToString().Replace("{", "").Replace("}", ""));
                        // A missing key, or an empty or non-string value, leaves er as the
                        // original MSI error.
                        if (key != null)
                        {
                            String valueName = "DisplayName";
                            if (string.Compare(propertyName, "ProductVersion", StringComparison.Ordinal) == 0)
                                valueName = "DisplayVersion";
                            var value = key.GetValue(valueName) as string;
                            if (!string.IsNullOrEmpty(value))
                            {
                                sbBuffer.Length = 0;
                                sbBuffer.Append(value);
                                er = 0;
                            }
                        }
                    }
                }
                return er;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return 99;

        }
        /// <summary>
        /// Requests related products by index from 0 until MsiEnumRelatedProducts returns non-zero,
        /// which ends the loop both at the end of the list and on any error. An exception is
        /// logged, and the codes found so far are returned.
        /// </summary>
        public static List<string> ListProductCodesFromUpgradeCode(string upgradeCode)
        {
            List<string> prodCodeArray = new List<string>();
            try
            {
                // 39 characters hold a braced 38-character GUID plus the terminating null.
                StringBuilder sb = new StringBuilder(39);
                int i = 0;
                while (true)
                {
                    sb.Clear();
                    int MsiResult = MSIService.MsiEnumRelatedProducts(upgradeCode, 0,
                        i, sb);

                    if (MsiResult != 0)
                        break;

                    string productCode = sb.ToString();
                    prodCodeArray.Add(productCode);
                    i++;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return prodCodeArray;
        }
    }
}
