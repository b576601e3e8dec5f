using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace StubInstallerV3.MSIUninstaller.System
{
    public class MSIService
    {

        [DllImport("msi.dll")]
        public static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", EntryPoint = "MsiGetProductInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved,
int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll")]
        public static extern int MsiConfigureProduct(string szProduct, int iInstallLevel, int eInstallState);
        [DllImport("msi.dll", SetLastError = true)]
        public static extern int MsiSetInternalUI(INSTALLUILEVEL dwUILevel, ref IntPtr phWnd);

        [DllImport("msi.dll")]
        public static extern int MsiEnumComponents(int iComponentIndex, StringBuilder lpComponentBuf);

        [DllImport("msi.dll")]
        public static extern int MsiGetComponentPath(string szProduct, string szComponent, StringBuilder lpPathBuf, ref int pcchBuf);

        [DllImport("msi.dll")]
        public static extern int MsiEnumClients(string szComponent, int iProductIndex, StringBuilder lpProductBuf);

        /// <summary>
        /// Sets the process-wide installer UI to silent, where it stays for later installer calls,
        /// then removes the product and returns the installer's result code.
        /// </summary>
        public static int LogandUninstallProduct(string szProductCode)
        {
            IntPtr InternalUI = IntPtr.Zero;
            MsiSetInternalUI(INSTALLUILEVEL.INSTALLUILEVEL_NONE, ref InternalUI);

            return MsiConfigureProduct(szProductCode, (int)INSTALLLEVEL.INSTALLLEVEL_MINIMUM, (int)INSTALLSTATE.INSTALLSTATE_ABSENT);
            // 0 success when Uninstalled all files etc, 1605 if no product found.
        }

        /// <summary>
        /// Both lists are static and are replaced, not appended to, on each LoopInstalledProducts
        /// call.
        /// </summary>
        public static ArrayList AllProductCodes = new ArrayList();
        public static ArrayList HashArrary = new ArrayList();

        public static ArrayList LoopInstalledProducts()
        {
            AllProductCodes = MsiEnumProducts();
            HashArrary = MsiGetProductInfoExtended(AllProductCodes);
            return HashArrary;
        }

        public static string GetMSIProductInformation(string szProductCode, string szInformationRequested)
        {
            var Result = "";
            var TempBuffer = new StringBuilder(1024);
            int BufferSize = 1024;
            // BufferSize is in characters; a value of 1024 characters or more fails and, like a
            // missing product or property, gives "Unknown".
            if (MsiGetProductInfo(szProductCode, szInformationRequested, TempBuffer, ref BufferSize) == 0)//Succesful
            {
                Result = TempBuffer.ToString();
            }
            else
            {
                Result = "Unknown";
            }
            return Result;
        }

        public static ArrayList MsiGetProductInfoExtended(ArrayList alAllProductCodes)
        {
            //Get more properties for each product code
            var TempAL = new ArrayList();
            string szProductName = "";
            foreach (string s in alAllProductCodes)
            {
                szProductName = GetMSIProductInformation(s, "ProductName");
                // Only a successful empty value reaches this; a failed lookup is already
                // "Unknown".
                if (szProductName == "")
                    szProductName = "Name not available";
                Hashtable ht = new Hashtable();
                ht.Add("Name", szProductName);
                ht.Add("Value", s);
                ht.Add("Description", s);
                ht.Add("ExtensionPoint", "<Default/><Icon>@resource.dll,-104</Icon>");
                TempAL.Add(ht);

            }
            return TempAL;
        }

        public static ArrayList MsiEnumProducts()
        {
            //Get a list of all installed product codes
            //			256	              The specified property is not known to the system.
            //			259	              No more data is available.
            int Result = 0;
            int i = 0;

            // 39 characters hold a braced product code of 38 plus the terminator.
            var szProductCode = new StringBuilder(39);
            ArrayList alAllProductCodes = new ArrayList();
            // Indexes must run from 0 without gaps; the first nonzero result, 259 at the end or
            // any error, stops the loop and keeps the codes read so far.
            while (Result == 0)
            {
                Result = MsiEnumProducts(i++, szProductCode);
                if (Result == 0)
                {
                    alAllProductCodes.Add(szProductCode.ToString());
                }
            }
            return alAllProductCodes;
        }
        /// <summary>
        /// Returns the paths of the product's components that do not end in a backslash and have no
        /// other client. Every component on the machine is queried on each call.
        /// </summary>
        public static ArrayList GetComponentPath(string szProductCode)
        {
            var buffer = 1024;
            var TempString = new StringBuilder(1024);
            var ComponentList = new ArrayList();
            foreach (string s in GetComponentList())
            {
                // Reset each time because the call overwrites it with the length it returned.
                buffer = 1024;
                TempString.Clear();
                var Message = MsiGetComponentPath(szProductCode, s, TempString, ref buffer);
                var TempString2 = TempString.ToString().ToLower();
                // An empty path would make the start index below -1, which IndexOf rejects with an
                // exception; the sentinel test runs first and keeps it out.
                if (TempString2 == "") TempString2 = "123NA123"; //set value so can use it in in the evaluation line below.
                // A negative result is an unknown or invalid state. Lower case is used only for
                // these tests; the path is added as returned.
                if (Message >= 0 && TempString2 != @"123NA123" && TempString2.IndexOf("\\", TempString2.Length - 1, 1) == -1 && !SharedComponents(s, szProductCode))
                    ComponentList.Add(TempString.ToString());
            }
            return ComponentList;
        }
        public static ArrayList GetComponentList()
        {
            // 40 characters leave room for a 38-character braced component code and its
            // terminator.
            var szComponent = new StringBuilder(40);
            var szTempHolder = new ArrayList();
            int Result = 0;
            int i = 0;
            while (Result == 0)
            {
                Result = MsiEnumComponents(i++, szComponent);
                if (Result == 0)
                    szTempHolder.Add(szComponent.ToString());
            }
            return szTempHolder;
        }
        /// <summary>
        /// True when any client other than szProductCode is listed; the scan ends at the first
        /// nonzero result. The comparison is exact, so a code differing only in case counts as
        /// another client.
        /// </summary>
        public static bool SharedComponents(string szComponent, string szProductCode)
        {
            bool Shared = false;
            var szProductBuf = new StringBuilder(1024);
            int i = 0;
            int j = 0;
            while (!Shared)
            {
                if (i != 0) break;
                szProductBuf.Remove(0, szProductBuf.Length);
                i = MsiEnumClients(szComponent, j, szProductBuf);
                if (i == 0 && szProductCode != szProductBuf.ToString())
                    Shared = true;
                j++;
            }
            return Shared;
        }

        public enum INSTALLUILEVEL
        {
            INSTALLUILEVEL_NOCHANGE = 0, 	// UI level is unchanged
            INSTALLUILEVEL_DEFAULT = 1, 	// default UI is used
            INSTALLUILEVEL_NONE = 2,	   	// completely silent installation
            INSTALLUILEVEL_BASIC = 3, 		// simple progress and error handling
            INSTALLUILEVEL_REDUCED = 4, 	// authored UI, wizard dialogs suppressed
            INSTALLUILEVEL_FULL = 5, 		// authored UI with wizards, progress, errors
            INSTALLUILEVEL_ENDDIALOG = 128,	// display success/failure dialog at end of install
            INSTALLUILEVEL_PROGRESSONLY = 64,// display only progress dialog
            INSTALLUILEVEL_HIDECANCEL = 32, // do not display the cancel button in basic UI
            INSTALLUILEVEL_SOURCERESONLY = 256	// force display of source resolution even if quiet
        }

        public enum INSTALLLEVEL
        {
            INSTALLLEVEL_DEFAULT = 0,
            INSTALLLEVEL_MINIMUM = 1,
            INSTALLLEVEL_MAXIMUM = 0xffff
        }
        public enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,	// component disabled
            INSTALLSTATE_BADCONFIG = -6,	// configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,	// installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4, // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,	// return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,	// invalid function argument
            INSTALLSTATE_UNKNOWN = -1,	// unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,	// broken
            INSTALLSTATE_ADVERTISED = 1,	// advertised feature
            INSTALLSTATE_REMOVED = 1,	// component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,	// uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,	// installed on local drive
            INSTALLSTATE_SOURCE = 4,	// run from source, CD or net
            INSTALLSTATE_DEFAULT = 5,	// use default, local or source
        }

    }
}
