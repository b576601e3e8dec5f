/*
 * Runs as a console Windows installer that gathers settings from its own file name and from
 * name=value arguments, resolves a group key and version through one of several server exchanges,
 * then downloads and registers a driver, a main service, a tray program and a health service, or
 * removes them all when given "uninstall". Main drives every step. Static properties and fields
 * (APIUrl, UpdateURL, CoreUrl, ProxyURL, and the registry-backed HealthServiceName and GroupKey)
 * are shared state: argument parsing and proxy handling rewrite them before the download helpers
 * build repository addresses from UpdateURL, a version string and CPUArchitecture(). Service work
 * goes through DoesServiceExist, GetServiceStatus, StartService and RunCommand, which runs sc.exe,
 * net, takeown and icacls through cmd. Most helpers catch their own exceptions and only print
 * them, so Main judges progress by re-reading the registry, checking files and querying service
 * status.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace StubInstaller
{
    /// <summary>
    /// Every member is static, so fields such as APIUrl act as process-wide state that later steps
    /// read only after earlier steps in Main have rewritten them.
    /// </summary>
    public class Installer
    {
        private static string StubVersion => Convert.ToString(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
        /// <summary>
        /// Each get reads HKLM\SOFTWARE\EvroRia afresh, and each set writes that same value. A
        /// servicename argument therefore persists for later runs and for every later read in this
        /// run, including the sc.exe and net commands that embed the name.
        /// </summary>
        public static string HealthServiceName
        {
            get
            {
                var healthServiceName = "";

                try
                {
                    // Opened read-only. A missing key gives null and leaves the name empty, which
                    // falls through to the default below.
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                    if (key != null)
                    {
                        healthServiceName = (string)key.GetValue("HealthServiceName", "");
                        key.Close();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("HealthServiceNameNotreadegistry" + ex.Message);
                }
                // A missing value, an empty value and a failed read all end here, so the getter
                // never returns an empty string.
                if (!String.IsNullOrEmpty(healthServiceName))
                    return healthServiceName;

                return "HealthTLService";

            }
            // CreateSubKey opens the key for writing and creates it if needed. A failure such as
            // missing administrator rights is only printed, so the next get still returns the
            // previous or default name.
            set
            {
                try
                {
                    // Attempt to create the SubKey if it does not already exist
                    var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                    subKey.SetValue("HealthServiceName", value, RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("HealthServiceNameNotWriteRegistry" + ex.Message);
                }
            }
        }
        /// <summary>
        /// RemoveOldHealthService stops and deletes the service under this name once the current
        /// health service has been installed.
        /// </summary>
        public static string OldHealthServiceName = "HealthTService";
        /// <summary>
        /// IsOnline appends "api/echo" with no separator, so this base is expected to end in a
        /// slash. Other callers append paths that begin with "/". The value is replaced by the
        /// file-name instance, the dev, apiurl and instance arguments, a proxy URL and the result
        /// of ValidateAPI.
        /// </summary>
        public static string APIUrl { get; set; } = "https://api.evroria.example/";
        /// <summary>
        /// Convert.ToString turns a missing value into an empty string. Main writes the install key
        /// here and then reads it back, using the empty result to detect a failed registry write.
        /// </summary>
        public static string GroupKey
        {
            get
            {
                return Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "GroupKey", string.Empty));
            }
            set
            {
                Reg.SetKey(RegistryHive.LocalMachine, @"SOFTWARE\EvroRia", "GroupKey", value, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Write-only. It sets the EvroRiaTray value under the machine-wide Run key, which Windows
        /// uses to launch the given executable path at each user sign-in.
        /// </summary>
        public static string EvroRiaTrayStartup
        {
            set
            {
                {
                    try
                    {
                        // Attempt to create the SubKey if it does not already exist
                        var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
                        subKey.SetValue("EvroRiaTray", value, RegistryValueKind.String);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("EvroRiaTray" + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Base for every repository download. An apiurl argument outside the default domain also
        /// replaces it, and a proxy URL replaces it as well.
        /// </summary>
        public static string UpdateURL { get; set; } = "https://updates.evroria.example/";
        /// <summary>
        /// Replaced by the coreurl argument or by a proxy URL. In this class it is otherwise only
        /// printed.
        /// </summary>
        public static string CoreUrl { get; set; } = "https://core.evroria.example/";
        /// <summary>
        /// A relay base address. Once it passes the echo probe and is stored, it replaces APIUrl,
        /// CoreUrl and UpdateURL, and it stops ValidateAPI's answer from overwriting APIUrl.
        /// </summary>
        public static string ProxyURL = string.Empty;
        /// <summary>
        /// Address of an HTTP proxy that SetProxySetting installs as the process-wide default
        /// proxy. This differs from ProxyURL, which replaces the server base addresses.
        /// </summary>
        public static string ProxySettingURL = string.Empty;
        /// <summary>
        /// Returns true only when the write completes. Main ends the install on false, so a proxy
        /// is never used unless it was also stored in the registry.
        /// </summary>
        public static bool SetProxyURLRegistry()
        {
            bool result = false;
            try
            {
                // Attempt to create the SubKey if it does not already exist
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                subKey.SetValue("ProxyURL", ProxyURL, RegistryValueKind.String);
                result = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ProxyURLNotWriteRegistry" + ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Writes a one-element JSON array built by concatenation, so APIUrl must already hold the
        /// final value. For example, APIUrl "X" is stored as [{"name":"X","cost":100}]. The value
        /// is not escaped, so a quote inside APIUrl would appear in the text unchanged.
        /// </summary>
        public static void SetAPIServersRegistry()
        {
            try
            {
                // Attempt to create the SubKey if it does not already exist
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                subKey.SetValue("APIServers", "[{\"name\":\"" + APIUrl + "\",\"cost\":100}]", RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                Console.WriteLine("APIServersNotWriteRegistry" + ex.Message);
            }
        }

        /// <summary>
        /// Stores the raw response text that GetProxySettings received, without parsing it.
        /// </summary>
        public static void SetProxySettingsRegistry(string proxySettings)
        {
            try
            {
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                subKey.SetValue("ProxySetting", proxySettings, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Proxy Settings Failed to Write to Registry: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries SITENAME first and then SiteCode. A missing key, a missing value or any exception
        /// returns an empty string, which Main reports as no site name detected.
        /// </summary>
        private static string GetContinuumCompanyName()
        {
            string siteCode = "";
            try
            {
                RegistryKey key = GetRegistryKey(Environment.Is64BitOperatingSystem);
                if (key != null)
                {
                    siteCode = (string)key.GetValue("SITENAME", "");
                    if (String.IsNullOrEmpty(siteCode))
                    {
                        siteCode = (string)key.GetValue("SiteCode", "");
                    }
                    key.Close();
                }
            }
            catch { }

            return siteCode;
        }
        /// <summary>
        /// On a 64-bit system it reads the WOW6432Node path, the location of the 32-bit registry
        /// view. It returns null when the key does not exist.
        /// </summary>
        private static RegistryKey GetRegistryKey(bool is64Bit)
        {
            string registryKey = is64Bit ? "SOFTWARE\\WOW6432Node\\SAAZOD" : "SOFTWARE\\SAAZOD";
            return Registry.LocalMachine.OpenSubKey(registryKey, false);
        }

        /// <summary>
        /// Returns true only when PreventStop holds an integer equal to 1. If the value is missing,
        /// GetValue returns the empty-string default and the (int) cast throws. A string value also
        /// makes the cast throw. In both cases the empty catch leaves the result false.
        /// </summary>
        public static bool TamperProtectionEnabled()
        {
            var tamperProtectionEnabled = false;

            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                if (key != null)
                {
                    tamperProtectionEnabled = ((int)key.GetValue("PreventStop", "")) == 1;
                    key.Close();
                }
            }
            catch { }

            return tamperProtectionEnabled;

        }

        /// <summary>
        /// The order of steps is fixed: architecture checks, TLS setup, file-name and argument
        /// parsing, uninstall or proxy handling, resolving the group key, validation, repair of
        /// existing services, and finally the driver, main service, tray and health service. Any
        /// early return leaves the later steps undone.
        /// </summary>
        private static void Main(string[] args)
        {
            // The machine-level value is read. An ARM architecture name ends the run before
            // anything is written.
            var environmentCPU = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
            if (environmentCPU.ToLower().Contains("arm"))
            {
                Console.WriteLine("This installer is incompatible with devices running ARM processors.");
                return;
            }

            // Prints the bitness of the operating system, not of this process. CPUArchitecture
            // also uses it to choose the repository folder.
            Console.WriteLine(Installer.CPUArchitecture());

            // IntPtr.Size is 4 in a 32-bit process. The two checks below require the build's
            // bitness to match the operating system, so a 32-bit build refuses 64-bit Windows and
            // a 64-bit build refuses 32-bit Windows.
            string installerCPU = (IntPtr.Size == 4) ? "x86" : "x64";

            if (installerCPU == "x86" && Environment.Is64BitOperatingSystem)
            {
                Console.WriteLine($"This installer is only for x86 operating systems");
                return;
            }
            if (installerCPU == "x64" && !Environment.Is64BitOperatingSystem)
            {
                Console.WriteLine($"This installer is only for x64 operating systems");
                return;
            }

            // This sets the protocols for every later WebClient and WebRequest call in the
            // process, so it has to run before the first network request, including the IsOnline
            // probes made during parsing.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            // FriendlyName is the executable's file name. Underscore-separated parts of it can
            // carry an install key and an instance name.
            var filename = AppDomain.CurrentDomain.FriendlyName;
            Console.WriteLine($"{filename}  [{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}]");

            if (!Directory.Exists(@"C:\Program Files\EvroRia\"))
                Directory.CreateDirectory(@"C:\Program Files\EvroRia\");

            // Empty strings mean "not supplied". The branches below test which combination was
            // filled in.
            var installKey = "";
            var companyName = "";
            var licenseKey = "";
            var version = "";
            var authKey = "";
            var email = "";
            var timeZone = "";
            var groupName = "";
            bool uninstall = false;
            var rmm = "";
            var customValue = new List<string>();

            // EvroRia Service Exists
            var serviceExists = DoesServiceExist("EvroRiaService");
            // EvroRia Driver Exists
            var driverExists = DoesServiceExist("EvroRiaDriver");
            // EvroRia Health Service Exists
            var healthServiceExist = DoesServiceExist(HealthServiceName);


            // The existence flags above are captured before argument parsing, so
            // healthServiceExist uses the stored or default health service name, not a servicename
            // argument. For example, "Setup_ABC123_uk.exe" splits into three parts: the install
            // key becomes "ABC123" and the instance becomes "uk".
            if (filename.Contains("_"))
            {
                var filenameParts = filename.Split('_');
                if (filenameParts.Length >= 3)
                {
                    installKey = filenameParts[1];
                    // The name is lowercased and ".exe" is removed. The regex then keeps only the
                    // first run of letters and digits, so "uk (1)" becomes "uk" and an all-symbol
                    // part becomes empty and is ignored.
                    var instanceName = filenameParts[2].ToLower().Replace(".exe", "");
                    instanceName = System.Text.RegularExpressions.Regex.Match(instanceName, @"([\da-zA-Z]+)").Value;
                    if (!String.IsNullOrEmpty(instanceName))
                    {
                        string apiUrl;

                        // The instance "dev" maps to a separate host prefix. Any other instance is
                        // inserted after "api." as an extra label, so a host beginning "api."
                        // becomes "api.uk.".
                        if (instanceName.ToLower() == "dev")
                        {
                            apiUrl = APIUrl.Replace("https://api.", "https://devwebapi.");
                        }
                        else
                        {
                            apiUrl = APIUrl.Replace("https://api.", $"https://api.{instanceName}.");
                        }

                        // The instance "a" never switches hosts. Any other candidate is adopted
                        // and recorded in APIServers only when it answers the echo probe within
                        // one second; otherwise the default APIUrl stays.
                        if (instanceName != "a" && IsOnline(apiUrl))
                        {
                            APIUrl = apiUrl;
                            SetAPIServersRegistry();
                        }
                    }
                }
                else if (filename.Length - filename.IndexOf("_") > 24)
                {
                    installKey = filename.Substring(filename.IndexOf("_") + 1, 24);
                }
            }
            else if (args.Any(i => i == "dev"))
            {
                APIUrl = APIUrl.Replace("https://api.", "https://devapi.");
            }
            // Arguments are processed left to right, so a later one overrides an earlier one. The
            // instance argument works on whatever APIUrl holds at that moment.
            for (int i = 0; i < args.Length; i++)
            {
                var paramVal = args[i];
                // The value is the text after the first "=". Without "=", IndexOf returns -1, so
                // the whole argument becomes the value.
                var val = paramVal.Substring(paramVal.IndexOf("=") + 1);
                Console.WriteLine(String.Format("argument {0}: {1}", i, paramVal));
                // The tests compare lowercase prefixes in this order and the first match wins, so
                // "keyfile=x" would set the licence key. Only "uninstall" needs an exact match.
                // The servicename value is reduced to letters, digits, underscore, dot and hyphen,
                // then written to the registry at once through the HealthServiceName setter.
                if (paramVal.ToLower().StartsWith("installkey"))
                    installKey = val;

                else if (paramVal.ToLower().StartsWith("company"))
                    companyName = val;
                else if (paramVal.ToLower().StartsWith("groupname"))
                    groupName = val;

                else if (paramVal.ToLower().StartsWith("key"))
                    licenseKey = val;

                else if (paramVal.ToLower().StartsWith("version"))
                    version = val;

                else if (paramVal.ToLower().StartsWith("rmm"))
                    rmm = val;

                else if (paramVal.ToLower() == ("uninstall"))
                    uninstall = true;

                else if (paramVal.ToLower().StartsWith("servicename"))
                    HealthServiceName = System.Text.RegularExpressions.Regex.Replace(val, @"[^A-Za-z0-9_.\-]", "");

                else if (paramVal.ToLower().StartsWith("authkey"))
                    authKey = val;

                else if (paramVal.ToLower().StartsWith("email"))
                    email = val;

                else if (paramVal.ToLower().StartsWith("timezone"))
                    timeZone = val;

                else if (paramVal.ToLower().StartsWith("apiurl"))
                {
                    // Spaces are removed and the value must start with "http". An address outside
                    // the default domain also becomes UpdateURL, so downloads come from the same
                    // server. An address inside that domain is recorded in APIServers instead.
                    var apiUrl = val.Replace(" ", "");
                    if (apiUrl.ToLower().StartsWith("http"))
                    {
                        APIUrl = apiUrl;
                        if (!apiUrl.Contains(".evroria.example"))
                        {
                            UpdateURL = apiUrl;
                        }
                        else
                        {
                            SetAPIServersRegistry();
                        }
                    }
                    else
                    {
                        Console.WriteLine(apiUrl + " is not a valid url for the API, the default URL will be used");
                    }
                }
                else if (paramVal.ToLower().StartsWith("coreurl"))
                {
                    // Uses the same space removal and "http" prefix test as apiurl. A rejected
                    // value leaves the default in place.
                    var coreUrl = val.Replace(" ", "");
                    if (coreUrl.ToLower().StartsWith("http"))
                    {
                        CoreUrl = coreUrl;
                    }
                    else
                    {
                        Console.WriteLine(coreUrl + " is not a valid url for the Core API, the default URL will be used");
                    }
                }
                else if (paramVal.ToLower().StartsWith("customvalue"))
                {
                    // Spaces are removed everywhere, including inside names and values. A
                    // comma-separated value replaces the whole list, while a single value is
                    // appended. So "customvalue=a:1" followed by "customvalue=b:2,c:3" leaves only
                    // the last two entries.
                    var cValue = val.Replace(" ", "");
                    if (cValue.Contains(","))
                    {
                        customValue = cValue.Split(',').ToList();
                    }
                    else
                    {
                        customValue.Add(cValue);
                    }
                }
                else if (paramVal.ToLower().StartsWith("proxyurl"))
                {
                    // A trailing slash is added so that IsOnline's "api/echo" forms a proper path.
                    // A value not starting with "http" is ignored without a message.
                    var proxyURL = val.Replace(" ", "");
                    if (proxyURL.ToLower().StartsWith("http"))
                    {
                        if (!proxyURL.EndsWith("/"))
                        {
                            proxyURL = $"{proxyURL}/";
                        }
                        ProxyURL = proxyURL;
                    }
                }
                else if (paramVal.ToLower().StartsWith("instance"))
                {
                    // Unlike the file-name instance, this applies no regex cleanup and has no
                    // "dev" case. It also inserts into the current APIUrl, so giving two instance
                    // arguments inserts two labels.
                    var instanceName = val.ToLower();
                    var apiUrl = APIUrl.Replace("https://api.", $"https://api.{instanceName}.");
                    if (instanceName != "a" && IsOnline(apiUrl))
                    {
                        APIUrl = apiUrl;
                        SetAPIServersRegistry();
                    }
                }
                else if (paramVal.ToLower().StartsWith("proxysettingurl"))
                {
                    var proxySettingUrl = val.Replace(" ", "");

                    if (proxySettingUrl.ToLower().StartsWith("http://") || proxySettingUrl.ToLower().StartsWith("https://"))
                    {
                        ProxySettingURL = proxySettingUrl;
                    }
                    else
                    {
                        Console.WriteLine("ProxySettingURL is invalid " + proxySettingUrl);
                    }
                }
            }

            // Uninstall runs after all arguments are parsed, so apiurl or instance arguments given
            // alongside it change the server that RemoveFromPortal contacts.
            if (uninstall)
            {
                Console.WriteLine("Attempting Uninstall");
                Installer.Uninstall();
                return;
            }

            // The proxy is applied only after parsing. Instance probes made during parsing went
            // out directly, and every later request goes through this proxy.
            if (!String.IsNullOrEmpty(ProxySettingURL))
            {
                SetProxySetting(ProxySettingURL);
            }

            // The relay must answer the echo probe and be saved to the registry before it replaces
            // the three base addresses. Either failure ends the run before any key exchange.
            if (!String.IsNullOrEmpty(ProxyURL))
            {
                if (!IsOnline(ProxyURL))
                {
                    Console.WriteLine("Proxy Unavailable: " + ProxyURL);
                    return;
                }
                else
                {
                    if (SetProxyURLRegistry())
                    {
                        APIUrl = ProxyURL;
                        CoreUrl = ProxyURL;
                        UpdateURL = ProxyURL;
                    }
                    else
                    {
                        Console.WriteLine("Failed to Save Proxy URL to Registry: " + ProxyURL);
                        return;
                    }
                }
            }

            // GetGroupName picks "Servers" or "Workstations" from the Windows product name.
            if (String.IsNullOrEmpty(groupName))
            {
                groupName = GetGroupName(); //Get the group name if no group is specified
            }

            // The first branch whose inputs are all present wins. The order is: install key, email
            // provisioning, licence with company and group (with company rewriting when rmm is
            // "kaseya"), the rmm "continuum" site lookup, then licence with company and group
            // again. Anything else ends the run.
            if (!String.IsNullOrEmpty(installKey))
            {
                // GetVersionURL returns the version text, or "InvalidKey" when the server gave no
                // "URL:" line. The key is written before that check, so an invalid key is still
                // stored.
                version = GetVersionURL(installKey);
                GroupKey = installKey;
                // Reading the value back is the only way to detect a failed write, because the
                // GroupKey setter reports nothing.
                if (String.IsNullOrEmpty(GroupKey))
                {
                    Console.WriteLine("Unable to get group key from registry");
                    return;
                }
                if (version == "InvalidKey")
                {
                    Console.WriteLine("Invalid group key provided");
                    return;
                }
            }
            else if (!String.IsNullOrEmpty(email) && !String.IsNullOrEmpty(timeZone) && !string.IsNullOrEmpty(authKey) && !String.IsNullOrEmpty(companyName))
            {
                // ProvisionClient returns null on any failure. In that case installKey stays
                // empty, and the check below passes only if a key from an earlier run is already
                // in the registry.
                var group = ProvisionClient(authKey, email, companyName, timeZone, groupName);
                if (group != null)
                {
                    GroupKey = installKey = group.InstallKey;
                    version = group.TLVersion;
                }
                if (String.IsNullOrEmpty(GroupKey))
                {
                    Console.WriteLine("Unable to get group key from registry");
                    return;
                }
            }
            else if (!String.IsNullOrEmpty(licenseKey) && !String.IsNullOrEmpty(companyName) && !string.IsNullOrEmpty(groupName))
            {
                // KeyaseyaCompanyName-style rewriting applies only when rmm is "kaseya":
                // KaseyaCompanyName extracts the company from the dotted name. A non-generic group
                // found there is prefixed, so group "Office" with a derived group "north" becomes
                // "north - Office".
                if (rmm == "kaseya")
                {
                    var details = KaseyaCompanyName(companyName);
                    companyName = details.CompanyName;
                    if (!String.IsNullOrEmpty(details.GroupName))
                    {
                        groupName = $"{details.GroupName} - {groupName}";
                    }
                }
                // GetGroupKey resets both out values to empty first, so an unanswered request
                // leaves installKey empty and triggers the message below.
                GetGroupKey(licenseKey, companyName, groupName, out version, out installKey);

                if (String.IsNullOrEmpty(installKey))
                {
                    Console.WriteLine("Unable to get group key");
                    return;
                }
                else
                {
                    GroupKey = installKey;
                    if (String.IsNullOrEmpty(GroupKey))
                    {
                        Console.WriteLine("Unable to get group key from registry");
                        return;
                    }
                }
            }
            else if (rmm == "continuum" && !String.IsNullOrEmpty(groupName) && !String.IsNullOrEmpty(licenseKey))
            {
                // The company name comes from the SAAZOD registry key. In this branch any company
                // argument is not used.
                companyName = GetContinuumCompanyName();
                if (!String.IsNullOrEmpty(companyName))
                {
                    GetGroupKey(licenseKey, companyName, groupName, out version, out installKey);
                    if (String.IsNullOrEmpty(installKey))
                    {
                        Console.WriteLine("Unable to get group key");
                        return;
                    }
                    else
                    {
                        GroupKey = installKey;

                        if (String.IsNullOrEmpty(GroupKey))
                        {
                            Console.WriteLine("Unable to get group key from registry");
                            return;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("No Continuum site name detected");
                    return;
                }
            }
            else if (!String.IsNullOrEmpty(licenseKey) && !String.IsNullOrEmpty(companyName) && !string.IsNullOrEmpty(groupName))
            {
                GetGroupKey(licenseKey, companyName, groupName, out version, out installKey);

                if (String.IsNullOrEmpty(installKey))
                {
                    Console.WriteLine("Unable to get group key");
                    return;
                }
                else
                {
                    GroupKey = installKey;
                    if (String.IsNullOrEmpty(GroupKey))
                    {
                        Console.WriteLine("Unable to get group key from registry");
                        return;
                    }
                }
            }
            else
            {
                Console.WriteLine("No supported install method detected");
                return;
            }

            // serviceExists was captured before parsing. When the main service is already
            // installed, only the health service is reinstalled and nothing else is touched.
            Console.WriteLine("Group key: " + installKey);
            if (serviceExists)
            {
                Console.WriteLine("Service Already Installed");
                InstallHealthService();
                return;
            }
            //Validate group key against API
            if (!String.IsNullOrEmpty(installKey) || !String.IsNullOrEmpty(licenseKey))
            {
                var apiUrl = string.Empty;
                if (!string.IsNullOrEmpty(installKey))
                {
                    // ValidateAPI returns the server's answer, or the lowercased input address if
                    // the request throws. An empty result therefore means an empty server answer
                    // or an empty APIUrl.
                    apiUrl = ValidateAPI(APIUrl, installKey);
                }
                else if (!string.IsNullOrEmpty(licenseKey))
                {
                    apiUrl = ValidateAPI(APIUrl, string.Empty, licenseKey);
                }
                if (String.IsNullOrEmpty(apiUrl))
                {
                    Console.WriteLine("Unable to Validate Installation Keys");
                    InstallHealthService();
                    return;
                }

                Console.WriteLine(apiUrl);
                // With a relay proxy, APIUrl keeps the proxy address and the server's answer is
                // only printed.
                if (string.IsNullOrEmpty(ProxyURL))
                {
                    APIUrl = apiUrl;
                }
            }
            else
            {
                InstallHealthService();
                return;
            }

            Console.WriteLine("API URL: " + APIUrl);
            Console.WriteLine("Core URL: " + CoreUrl);
            Console.WriteLine("Updates URL: " + UpdateURL);

            // A licence key exactly matching this placeholder pattern, in any case, is refused
            // only when no install key was resolved.
            if (String.IsNullOrEmpty(installKey) && licenseKey.ToLower() == "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx")
            {
                Console.WriteLine("Invalid uniqueidentifier provided");
                return;
            }

            // Entries without ":" are skipped. The name is the text before the first ":" and the
            // value is everything after it, so "path:C:\x" stores value "C:\x" under name "path".
            // Each entry is written separately, so one failure does not stop the others.
            if (customValue.Any())
            {
                foreach (var cValue in customValue)
                {
                    if (cValue.Contains(":"))
                    {
                        var customName = cValue.Split(':')[0].Trim();
                        var customValue2 = cValue.Substring(cValue.IndexOf(':') + 1).Trim();
                        //save to the registry
                        try
                        {
                            // Attempt to create the SubKey if it does not already exist
                            var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia\CustomValues");
                            subKey.SetValue(customName, customValue2, RegistryValueKind.String);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unable to Save Custom Value: " + customName + " " + customValue2);
                            Console.WriteLine(ex.Message);
                        }
                    }
                }
            }

            // Set when an existing main service or driver can neither be started nor removed. The
            // run then ends after reinstalling only the health service.
            var serviceFailedToStart = false;
            // Sends the registry GroupKey to the current APIUrl, so it depends on the group key
            // write above having succeeded.
            GetProxySettings();

            // The configuration is downloaded only when no file exists, so an existing
            // configuration next to the service executable survives reinstalls.
            if (!File.Exists(AppPaths.ServicePath + ".config"))
            {
                InstallConfigFile(version);
            }

            // The tray is started through the Run value written by InstallEvroRiaTray, and this
            // removes the shared Startup folder shortcut.
            if (File.Exists(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk"))
            {
                File.Delete(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk");
            }


            if (serviceExists)
            {
                var serviceStatus = GetServiceStatus("EvroRiaService");
                //The service is already installed and running
                if (serviceStatus == 1)
                {
                    Console.WriteLine(string.Format("EvroRiaService already installed"));
                }
                else
                {
                    //Attempt to start the service
                    StartService("EvroRiaService", 30000);
                    // Check if the service started
                    if (GetServiceStatus("EvroRiaService") != 1)
                    {
                        // The service failed to start so remove it and install again
                        DeleteService("EvroRiaService", false);
                        serviceExists = DoesServiceExist("EvroRiaService");
                        //the service stil exists and is still not running
                        if (serviceExists && File.Exists(AppPaths.ServicePath))
                        {
                            Console.WriteLine("EvroRiaService already installed but failed to start");
                            serviceFailedToStart = true;
                        }
                        else
                        {
                            serviceExists = false;
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format("EvroRiaService already installed"));
                    }
                }
            }
            // The repair pattern is as follows. Status 1 means running. Otherwise StartService
            // retries for up to three minutes. If the driver still does not run, it is stopped and
            // deleted and its existence is checked again. A driver entry that remains while its
            // .sys file exists counts as a failure. Otherwise driverExists becomes false so the
            // driver is reinstalled below.
            if (driverExists)
            {
                var serviceStatus = GetServiceStatus("EvroRiaDriver");
                //The driver is already installed and running
                if (serviceStatus == 1)
                {
                    Console.WriteLine(string.Format("EvroRiaDriver already installed"));
                }
                else
                {
                    //Attempt to start the service
                    StartService("EvroRiaDriver", 30000);
                    // Check if the service started
                    if (GetServiceStatus("EvroRiaDriver") != 1)
                    {
                        // The service failed to start so remove it and install again
                        DeleteService("EvroRiaDriver", false);
                        driverExists = DoesServiceExist("EvroRiaDriver");
                        //the service stil exists and is still not running
                        if (driverExists && File.Exists(AppPaths.DriverSysPath))
                        {
                            Console.WriteLine("EvroRiaDriver already installed but failed to start");
                            serviceFailedToStart = true;
                        }
                        else
                        {
                            driverExists = false;
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format("EvroRiaDriver already installed"));
                    }
                }
            }

            // A health service that will not start is deleted but does not set the failure flag,
            // because InstallHealthService at the end of every path reinstalls it anyway.
            if (healthServiceExist)
            {
                var serviceStatus = GetServiceStatus(HealthServiceName);
                //The service is already installed and running
                if (serviceStatus == 1)
                {
                    Console.WriteLine(string.Format(HealthServiceName + " already installed"));
                }
                else
                {
                    //Attempt to start the service
                    StartService(HealthServiceName, 30000);
                    // Check if the service started
                    if (GetServiceStatus(HealthServiceName) != 1)
                    {
                        // The service failed to start so remove it and install again
                        DeleteService(HealthServiceName, false);
                        healthServiceExist = DoesServiceExist(HealthServiceName);
                        //the service still exists and is still not running
                        if (healthServiceExist)
                        {
                            Console.WriteLine(HealthServiceName + " already installed but failed to start");
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format(HealthServiceName + " already installed"));
                    }
                }

            }
            // The main service and driver are left as they are. Only the health service is
            // refreshed.
            if (serviceFailedToStart)
            {
                Console.WriteLine("Install failed");
                InstallHealthService();
                return;
            }
            // MonitorMode is set to 1 before any component is installed, on both fresh installs
            // and repairs.
            EnableMonitorMode();
            // Before a fresh driver install, the cached core JSON file and the driver's rule
            // database are deleted. Failures to delete are ignored so that the driver install
            // still proceeds.
            if (!driverExists)
            {
                try
                {
                    if (File.Exists(@"C:\Program Files\EvroRia\coreV5.json"))
                    {
                        File.Delete(@"C:\Program Files\EvroRia\coreV5.json");
                    }
                    if (File.Exists(Environment.SystemDirectory + @"\drivers\etc\EvroRiaCoreFileRules.db"))
                    {
                        File.Delete(Environment.SystemDirectory + @"\drivers\etc\EvroRiaCoreFileRules.db");
                    }
                }
                catch { }
                InstallEvroRiaDriver(version);
            }
            // Components are installed in this order: driver, main service, tray, then health
            // service. The driver and main service installs are skipped when the existing ones
            // were repaired.
            if (!serviceExists)
            {
                InstallEvroRiaService(version);
            }
            InstallEvroRiaTray(version);
            InstallHealthService();
        }

        /// <summary>
        /// Returns -1 when the service is not installed, 1 when it is running, 2 when it is stopped
        /// and 3 for any other state such as pending or paused. It returns 0 when an exception
        /// occurs.
        /// </summary>
        public static int GetServiceStatus(string serviceName)
        {
            var timeoutMilliseconds = 30000;
            var status = 0;

            try
            {
                if (!DoesServiceExist(serviceName))
                {
                    return -1;
                }

                var service = new ServiceController(serviceName);
                var start = Environment.TickCount;
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    status = 2;
                }
                else if (service.Status == ServiceControllerStatus.Running)
                {
                    status = 1;
                }
                else
                {
                    status = 3;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return status;
        }

        /// <summary>
        /// A name equal to "evroriadriver" in any case is looked up through GetDevices, because
        /// GetServices does not list device driver services. All other names use GetServices. The
        /// comparison ignores case.
        /// </summary>
        public static bool DoesServiceExist(string serviceName)
        {
            if (serviceName.ToLower() == "evroriadriver")
            {
                ServiceController[] scServices = ServiceController.GetDevices();
                return scServices.FirstOrDefault(s => s.ServiceName.ToLower() == serviceName.ToLower()) != null;
            }
            else
            {
                ServiceController[] scServices = ServiceController.GetServices();
                return scServices.FirstOrDefault(s => s.ServiceName.ToLower() == serviceName.ToLower()) != null;
            }
        }

        /// <summary>
        /// Builds "cmd /C" plus the command and blocks until cmd exits. The exit code is never
        /// read, so callers confirm the result by querying services or files again. A null or empty
        /// command does nothing.
        /// </summary>
        public static void RunCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
                return;

            var si = new ProcessStartInfo
            {
                Verb = "RunAs",
                FileName = "cmd",
                Arguments = "/C " + command,
                CreateNoWindow = true
            };

            var process = Process.Start(si);
            process.WaitForExit();
        }

        /// <summary>
        /// Each pass creates a new ServiceController so the status is fresh. It calls Start and
        /// then waits up to timeoutMilliseconds, until the service runs or three minutes pass. With
        /// 30000 that allows about six timed-out waits. Exceptions are printed and the loop retries
        /// at once. The method returns silently on timeout, so callers check GetServiceStatus
        /// afterwards.
        /// </summary>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            DateTime timeout = DateTime.UtcNow.AddMinutes(3);
            while (timeout > DateTime.UtcNow)
            {
                var service = new ServiceController(serviceName);
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Console.WriteLine(serviceName + " started");
                    break;
                }
                try
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMilliseconds));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
        /// <summary>
        /// Writes the DWORD even when it already exists. A failure only prints a message and the
        /// install continues.
        /// </summary>
        public static void EnableMonitorMode()
        {
            try
            {
                // Attempt to create the SubKey if it does not already exist
                var subKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia");
                subKey.SetValue("MonitorMode", 1, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GroupNotWriteRegistry" + ex.Message);
            }
        }

        /// <summary>
        /// Returns "x86" or "AMD64" from the operating system's bitness. The value is used as the
        /// architecture folder in every repository address.
        /// </summary>
        public static string CPUArchitecture()
        {
            if (!Environment.Is64BitOperatingSystem)
                return "x86";
            else
                return "AMD64";
        }

        /// <summary>
        /// Waits five seconds, stops the service and waits for Stopped, then starts it and waits
        /// only for the remaining budget. With 30000 ms and a stop that takes 8000 ms, the start
        /// wait is 22000 ms. A failed stop, such as one on an already stopped service, is printed
        /// and the start is still attempted.
        /// </summary>
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            Thread.Sleep(5000);
            ServiceController service = new ServiceController(serviceName);
            try
            {
                int millisec1 = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                try
                {
                    service.Stop();
                    Console.WriteLine(string.Format("stopped driver"));
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                Console.WriteLine(string.Format("driver restarted"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Sends a GET to "/api/deployment" with an InstallKey header, or with a Uniqueidentifier
        /// header when only the licence key is known. The answer is a JSON string, so backslashes
        /// and quotes are removed. If the request throws, the lowercased input address is returned.
        /// </summary>
        private static string ValidateAPI(string apiURL, string installKey = "", string apiKey = "")
        {
            apiURL = apiURL.ToLower();
            var validateApiUrl = apiURL + "/api/deployment";
            var apiUrlResult = apiURL;

            try
            {
                using (WebClient client = new WebClient())
                {
                    if (!string.IsNullOrEmpty(installKey))
                    {
                        client.Headers.Add("InstallKey", installKey);
                    }
                    else if (!string.IsNullOrEmpty(apiKey))
                    {
                        client.Headers.Add("Uniqueidentifier", apiKey);
                    }
                    apiUrlResult = client.DownloadString(validateApiUrl);
                }

                apiUrlResult = apiUrlResult.Replace("\\", "").Replace("\"", "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to Validate API - " + validateApiUrl);
                Console.WriteLine(ex.Message);
            }

            // For the beta hosts, an answer that points at the production host is replaced by the
            // beta address that was passed in.
            if (apiURL.Contains("beta.evroria.example") || apiURL.Contains("betaapi.evroria.example"))
            {
                if (apiUrlResult.Contains("api.evroria.example"))
                {
                    apiUrlResult = apiURL;
                }
            }
            return apiUrlResult;
        }

        /// <summary>
        /// Requests url + "api/echo" with a one-second timeout. Only status 200 counts as online.
        /// HttpWebRequest throws for error statuses, so those, together with timeouts and malformed
        /// addresses, all return false through the catch.
        /// </summary>
        public static bool IsOnline(string url)
        {
            var isOnline = false;
            try
            {
                var testUrl = url + "api/echo";
                var request = WebRequest.Create(testUrl);
                request.Timeout = 1000;
                request.Method = "GET";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        isOnline = true;
                    }
                    else
                    {
                        Console.WriteLine(response.StatusCode.ToString());
                    }
                }
            }
            catch
            {
                isOnline = false;
            }
            return isOnline;
        }

        /// <summary>
        /// Replaces WebRequest.DefaultWebProxy for the rest of the process, with local bypass
        /// turned off. A malformed address makes the Uri constructor throw, and the message is only
        /// printed.
        /// </summary>
        public static void SetProxySetting(string proxySettingsUrl)
        {
            Console.WriteLine("Setting Proxy " + proxySettingsUrl);
            try
            {
                WebRequest.DefaultWebProxy = new WebProxy(new Uri(proxySettingsUrl), false);
                Console.WriteLine("Proxy set: Url:" + proxySettingsUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine(String.Format("Failed to set Proxy Settings: {0}", ex));
            }
        }

        /// <summary>
        /// The response is stored only when it is non-empty and not the literal text "null".
        /// Request failures are printed and the install continues.
        /// </summary>
        public static void GetProxySettings()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("InstallKey", GroupKey);
                    var proxySettings = client.DownloadString(APIUrl + "/api/Deployment/GetProxySetting");
                    if (!string.IsNullOrEmpty(proxySettings) && proxySettings != "null")
                    {
                        SetProxySettingsRegistry(proxySettings);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to get Proxy Settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns "Servers" when the Windows ProductName contains "server" in any case. Otherwise,
        /// including when the key is unreadable, it returns "Workstations".
        /// </summary>
        public static string GetGroupName()
        {
            var groupName = "";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
            if (key != null)
            {
                groupName = (string)key.GetValue("ProductName", "");
                key.Close();
            }
            Console.WriteLine(groupName);
            if (groupName.ToLower().Contains("server"))
                return "Servers";
            else
                return "Workstations";
        }

        private static string GetVersionURL(string installKey)
        {
            // The install key goes in a header, and the response is read as lines of "Name:value"
            // text.
            var versionUrl = APIUrl + "/getgroupkey.ashx";
            string groupKey = "";
            var results = "";
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("InstallKey", installKey);
                    results = client.DownloadString(versionUrl);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to get version: " + ex.Message);
            }
            using (StringReader reader = new StringReader(results))
            {
                string line;
                // Each line is printed. When several lines start with "URL:", the last one wins;
                // for example "URL:5.2.1" gives "5.2.1", which later serves as the repository
                // folder name.
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                    if (line.StartsWith("URL:"))
                        groupKey = line.Substring(4);
                }
            }
            if (String.IsNullOrEmpty(groupKey))
            {
                groupKey = "InvalidKey";
            }
            return groupKey;
        }

        /// <summary>
        /// Sends the licence key in the Authorization header together with the organisation and
        /// group names, then parses "URL:" into version and "InstallKey:" into groupKey. The value
        /// 11 is the length of "InstallKey:".
        /// </summary>
        private static void GetGroupKey(string apiKey, string companyName, string groupName, out string version, out string groupKey)
        {
            groupKey = "";
            version = "";

            string versionUrl = APIUrl + "/getgroupkey.ashx?version=" + StubVersion;
            var results = "";

            //values may be null in backend so try 5 times
            var i = 0;
            // Up to five attempts. An empty result or any exception leads to a 15-second sleep,
            // including after the fifth attempt, so a server that never answers costs about 75
            // seconds.
            while (String.IsNullOrEmpty(results) && i < 5)
            {
                i++;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers.Add("Authorization", apiKey);
                        client.Headers.Add("OrganizationName", companyName);
                        client.Headers.Add("GroupName", groupName);
                        results = client.DownloadString(versionUrl);
                    }
                }
                catch
                {

                }

                if (String.IsNullOrEmpty(results))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(15));
                }
            }

            using (StringReader reader = new StringReader(results))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("URL:"))
                        version = line.Substring(4);
                    else if (line.StartsWith("InstallKey:"))
                        groupKey = line.Substring(11);
                }
            }
            Console.WriteLine("EvroRia Version: " + version);
        }

        /// <summary>
        /// Sends a POST with an empty body and a ten-minute timeout. The email goes in the query
        /// string, escaped, and the other fields go in headers. It returns null on any failure or
        /// empty body. A body without the expected entries gives an object whose InstallKey and
        /// TLVersion were never assigned.
        /// </summary>
        public static ClientProvisionGroup ProvisionClient(string authkey, string email, string companyName, string timeZone, string groupName)
        {
            var results = APIUrl + "/api/ClientProvision?email=" + Uri.EscapeDataString(email);

            ClientProvisionGroup organisationInfo = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(results);
                request.Timeout = 600000;
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers.Add("AuthKey", authkey);
                request.Headers.Add("CompanyName", companyName);
                request.Headers.Add("TimeZone", timeZone);
                request.Headers.Add("GroupName", groupName);
                request.ContentLength = 0;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                        {
                            // Literal backslash-r-backslash-n sequences in the JSON text become
                            // "|" and quotes are removed. For example, the response
                            // "InstallKey:K1\r\nURL:5.2" becomes InstallKey:K1|URL:5.2, which then
                            // splits into two entries.
                            var jsonResponse = streamReader.ReadToEnd().Replace(@"\r\n", "|").Replace("\"", "");

                            if (!String.IsNullOrEmpty(jsonResponse))
                            {
                                organisationInfo = new ClientProvisionGroup();
                                Console.WriteLine(jsonResponse);
                                foreach (var val in jsonResponse.Split('|'))
                                {
                                    if (val.StartsWith("InstallKey:"))
                                    {
                                        organisationInfo.InstallKey = val.Substring(11);
                                    }
                                    else if (val.StartsWith("URL:"))
                                    {
                                        organisationInfo.TLVersion = val.Substring(4);
                                    }
                                }
                            }
                        }
                        Console.WriteLine("Organization provision successful");
                    }
                    else
                    {
                        Console.WriteLine(string.Format("Organization provision unsuccessful - {0}", response.StatusCode));
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Organization provision unsuccessful = " + ex.Message + "-" + results);
            }
            return organisationInfo;
        }


        /// <summary>
        /// Inside Installer the name Version refers to this struct, not to System.Version. ToString
        /// prints three numbers, such as "8.1.2".
        /// </summary>
        public struct Version
        {
            public int Major { get; set; }
            public int Minor { get; set; }
            public int Revision { get; set; }

            public override string ToString()
            {
                return String.Format("{0}.{1}.{2}", Major, Minor, Revision);
            }
        }


        /// <summary>
        /// Downloads into ServicePath + ".config". The address has the form
        /// UpdateURL/repository/{version}/{x86 or AMD64}/ followed by the file name, which is the
        /// same pattern the other downloads use.
        /// </summary>
        private static void InstallConfigFile(String version)
        {
            //download and install the configuration file
            try
            {
                var downloadUrl = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/evroriaservice_exe_config.bin";
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(downloadUrl, AppPaths.ServicePath + ".config");
                }
            }
            catch (Exception ex)
            {
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }

        }

        /// <summary>
        /// Errors are swallowed. A failed download leaves no consent file and InstallEvroRiaService
        /// goes on regardless.
        /// </summary>
        public static void DownloadConsent(string versionURL)
        {
            try
            {
                var downloadUrl = UpdateURL + "/repository/" + versionURL + "/" + CPUArchitecture() + "/EvroRiaConsent_exe.bin";
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(downloadUrl, AppPaths.ConsentPath);
                }
            }
            catch { }
        }
        /// <summary>
        /// Downloads only when GetVersion reads a major number of at least 8 from the first
        /// character of the version text. For example, "812" downloads the file while "7…" skips
        /// it. Errors are swallowed.
        /// </summary>
        public static void DownloadElevationUI(string versionURL)
        {
            try
            {
                var ver = GetVersion(versionURL);
                if (ver.Major >= 8)
                {
                    var downloadUrl = UpdateURL + "/repository/" + versionURL + "/" + CPUArchitecture() + "/EvroRiaElevationUI_exe.bin";
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(downloadUrl, AppPaths.ElevationUIPath);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites ServicePath, and any failure is silent. InstallEvroRiaService checks
        /// afterwards whether the file exists.
        /// </summary>
        public static void DownloadService(string versionURL)
        {
            try
            {
                var downloadUrl = UpdateURL + "/repository/" + versionURL + "/" + CPUArchitecture() + "/EvroRiaService_exe.bin";
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(downloadUrl, AppPaths.ServicePath);
                }
            }
            catch { }
        }

        /// <summary>
        /// A fresh install happens only when GetServiceStatus returns -1. The old executables are
        /// deleted and downloaded again, the service is created and started. Afterwards a missing
        /// executable is downloaded again, and a service found stopped (status 2) at entry is
        /// restarted.
        /// </summary>
        public static void InstallEvroRiaService(String versionURL)
        {

            try
            {
                var serviceStatus = GetServiceStatus("EvroRiaService");

                try
                {
                    if (serviceStatus == -1)
                    {
                        Console.WriteLine("Installing Service");

                        if (File.Exists(AppPaths.ServicePath))
                        {
                            File.Delete(AppPaths.ServicePath);
                        }
                        if (File.Exists(AppPaths.ConsentPath))
                        {
                            File.Delete(AppPaths.ConsentPath);
                        }
                        if (File.Exists(AppPaths.ElevationUIPath))
                        {
                            File.Delete(AppPaths.ElevationUIPath);
                        }
                        DownloadConsent(versionURL);
                        DownloadElevationUI(versionURL);
                        DownloadService(versionURL);

                        // sc.exe requires a space after "binPath=" and "start=". The executable
                        // path is wrapped in escaped quotes so that a path containing spaces is
                        // read as one program path.
                        var serviceInstallCommand = System.Environment.SystemDirectory + @"\sc.exe create EvroRiaService binPath= ""\""" + AppPaths.ServicePath + @"\"""" start= ""auto""";

                        // Configures the service to restart immediately after any failure, with a
                        // reset period of 0.
                        var serviceFailureCommand = System.Environment.SystemDirectory + @"\sc.exe failure ""EvroRiaService"" reset= 0 actions= restart/0";


                        RunCommand(serviceInstallCommand);
                        RunCommand(serviceFailureCommand);

                        Installer.StartService("EvroRiaService", 30000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                try
                {
                    if (!File.Exists(AppPaths.ServicePath))
                    {
                        Console.WriteLine("Service file is missing, redownloading");
                        DownloadService(versionURL);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                try
                {
                    if (serviceStatus == 2)
                    {
                        //restart the service because it is in a stopped state
                        Installer.RestartService("EvroRiaService", 30000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// A fresh install happens only when the driver is absent (-1). The .sys file goes to
        /// DriverAppPath and the .inf and .cat files go to the program folder. The INF is installed
        /// through SETUPAPI, and the .sys file is copied into DriverSysPath if that step did not
        /// place it there. Afterwards the driver is started, downloaded again if missing, and
        /// restarted if it was stopped at entry.
        /// </summary>
        public static void InstallEvroRiaDriver(String version)
        {
            try
            {
                var serviceStatus = GetServiceStatus("EvroRiaDriver");
                string url = "";
                try
                {
                    if (serviceStatus == -1)
                    {
                        Console.WriteLine("Installing Driver");



                        if (File.Exists(AppPaths.DriverSysPath))
                        {
                            try
                            {
                                // Takes ownership for the Administrators group and grants it full
                                // control, so the existing system copy of the driver can then be
                                // deleted.
                                RunCommand("takeown /f " + AppPaths.DriverSysPath + " /a");
                                RunCommand("icacls " + AppPaths.DriverSysPath + " /grant administrators:F");
                            }
                            catch { }
                            File.Delete(AppPaths.DriverSysPath);
                        }

                        if (File.Exists(AppPaths.DriverAppPath))
                        {
                            File.Delete(AppPaths.DriverAppPath);
                        }
                        // The url variable keeps the last address attempted, and the catch below
                        // prints it together with the error.
                        url = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaDriver_sys.bin";
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(url, AppPaths.DriverAppPath);
                        }
                        url = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaDriver_inf.bin";
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(url, @"C:\Program Files\EvroRia\EvroRiaDriver.inf");
                        }
                        url = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/evroriadriver_cat.bin";
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(url, @"C:\Program Files\EvroRia\EvroRiaDriver.cat");
                        }

                        RunCommand(System.Environment.SystemDirectory + @"\RUNDLL32.EXE SETUPAPI.DLL,InstallHinfSection DefaultInstall 128 C:\Program Files\EvroRia\EvroRiaDriver.inf");

                        // The copy runs only when the INF installation left no file at
                        // DriverSysPath.
                        if (!File.Exists(AppPaths.DriverSysPath))
                        {
                            File.Copy(AppPaths.DriverAppPath, AppPaths.DriverSysPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message + url);
                }
                try
                {
                    // Each start attempt waits 5 seconds, while StartService still caps the total
                    // at three minutes.
                    StartService("EvroRiaDriver", 5000);
                }
                catch { }


                try
                {
                    // This re-download writes straight to DriverSysPath rather than to
                    // DriverAppPath.
                    if (!File.Exists(AppPaths.DriverSysPath))
                    {
                        Console.WriteLine("Driver file is missing, redownloading");
                        url = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaDriver_sys.bin"; using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(url, AppPaths.DriverSysPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                try
                {
                    if (serviceStatus == 2)
                    {
                        //restart the driver because it is in a stopped state
                        Installer.RestartService("EvroRiaDriver", 30000);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public static void InstallEvroRiaTray(string version)
        {
            try
            {
                Console.WriteLine("Installing Tray");

                var urlParts = UpdateURL + "/repository/" + version + "/" + CPUArchitecture() + "/EvroRiaTray_exe.bin";

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(urlParts, AppPaths.TrayPath);
                }
                // Registers the tray path in the machine Run key, so the tray starts at each
                // user's next sign-in whether or not it is launched now.
                EvroRiaTrayStartup = AppPaths.TrayPath;
                //only start tray if running as user
                if (!System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToLower().EndsWith("system") && version.StartsWith("5."))
                {
                    // The tray is launched now only when the account name does not end in "system"
                    // and the version starts with "5.". The using block releases the process
                    // handle without waiting for the process to exit.
                    var si = new ProcessStartInfo();
                    si.FileName = AppPaths.TrayPath;
                    si.WindowStyle = ProcessWindowStyle.Hidden;
                    si.CreateNoWindow = true;
                    using (var process = Process.Start(si))
                    {

                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Always reinstalls, even when the service is healthy. It removes any service under the
        /// current name, downloads a version-independent executable, creates a delayed-auto service
        /// with restart-on-failure, starts it, and finally removes the old-named service. Errors
        /// are printed and do not stop Main.
        /// </summary>
        public static void InstallHealthService()
        {
            try
            {
                string url = "";
                try
                {
                    if (!System.IO.Directory.Exists(@"C:\Program Files\HealthTLService\"))
                    {
                        System.IO.Directory.CreateDirectory(@"C:\Program Files\HealthTLService\");
                    }

                    // Removes an existing service with the same name first, so the executable can
                    // be replaced and sc create does not fail on a duplicate name.
                    RemoveHealthService(HealthServiceName);

                    Console.WriteLine("Installing Health Service");

                    if (File.Exists(AppPaths.HealthServicePath))
                    {
                        File.Delete(AppPaths.HealthServicePath);
                    }
                    url = UpdateURL + "/repository/healthservice/" + CPUArchitecture() + "/HealthService_exe.bin";
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, AppPaths.HealthServicePath);
                    }

                    // HealthServiceName is placed unquoted in these command lines. The servicename
                    // filter in Main limits it to letters, digits, underscore, dot and hyphen.
                    var serviceInstallCommand = System.Environment.SystemDirectory + @"\sc.exe create " + HealthServiceName + @" binPath= ""\""" + AppPaths.HealthServicePath + @"\"""" start= ""delayed-auto""";

                    // Configures three restarts, each after 60000 ms, with a reset period of 0.
                    var serviceFailureCommand = System.Environment.SystemDirectory + @"\sc.exe failure " + HealthServiceName + " actions=restart/60000/restart/60000/restart/60000 reset=0";



                    RunCommand(serviceInstallCommand);
                    RunCommand(serviceFailureCommand);

                    Installer.StartService(HealthServiceName, 30000);

                    // Runs only after the new service has been started. A failure here, such as an
                    // undeletable folder, ends up in the catch below.
                    RemoveOldHealthService();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Directory.Delete with true removes the old data folder recursively. This method catches
        /// nothing itself.
        /// </summary>
        private static void RemoveOldHealthService()
        {
            RemoveHealthService(OldHealthServiceName);

            if (System.IO.Directory.Exists(@"C:\ProgramData\HealthTService\"))
            {
                System.IO.Directory.Delete(@"C:\ProgramData\HealthTService\", true);
            }
        }

        /// <summary>
        /// Runs three independent cmd commands: stop, delete, then kill the process. Each has its
        /// own try, so every step runs even when an earlier one failed or the service does not
        /// exist.
        /// </summary>
        private static void RemoveHealthService(string name)
        {
            try
            {
                var stopServiceCommand = System.Environment.SystemDirectory + @"\net stop " + name;
                var processInfo = new ProcessStartInfo
                {
                    Verb = "RunAs",
                    FileName = "cmd",
                    Arguments = "/C " + stopServiceCommand,
                    CreateNoWindow = true
                };

                var process = Process.Start(processInfo);
                process.WaitForExit();
            }
            catch { }

            try
            {
                var serviceRemovalCommand = System.Environment.SystemDirectory + @"\sc.exe delete " + name;

                var processInfo = new ProcessStartInfo
                {
                    Verb = "RunAs",
                    FileName = "cmd",
                    Arguments = "/C " + serviceRemovalCommand,
                    CreateNoWindow = true
                };

                var process = Process.Start(processInfo);
                process.WaitForExit();
            }
            catch { }
            //remove from task manager
            try
            {
                // Assumes the executable's image name equals the service name plus ".exe".
                var removeProcess = System.Environment.SystemDirectory + @"\taskkill /im: " + name + ".exe";
                var processInfo = new ProcessStartInfo
                {
                    Verb = "RunAs",
                    FileName = "cmd",
                    Arguments = "/C " + removeProcess,
                    CreateNoWindow = true,
                };

                var process = Process.Start(processInfo);
                process.WaitForExit();
            }
            catch { }
        }

        /// <summary>
        /// Reads one character per field, so "812" gives 8, 1 and 2. A non-digit character or a
        /// string that is too short leaves that field at 0, because each conversion has its own
        /// catch.
        /// </summary>
        public static Version GetVersion(string versionURL)
        {
            var ver = new Version();

            try
            {
                ver.Major = Convert.ToInt32(versionURL[0].ToString());
            }
            catch { }
            try
            {
                ver.Minor = Convert.ToInt32(versionURL[1].ToString());
            }
            catch { }
            try
            {
                ver.Revision = Convert.ToInt32(versionURL[2].ToString());
            }
            catch { }
            return ver;
        }

        /// <summary>
        /// Derives a company and an optional group from a dotted name. "x.base.acme" gives company
        /// "acme". "x.root.acme.north" and the ".unknown." form give the text up to the next dot,
        /// "acme". Otherwise, with more than two parts, if the third part from the end equals this
        /// machine's name, "PC1.north.acme" gives company "acme" and group "north". If it does not
        /// match, "x.north.acme.y" gives the same pair.
        /// </summary>
        private static KaseyaRMMDetails KaseyaCompanyName(string rawName)
        {
            var kaseyaDetails = new KaseyaRMMDetails();

            if (rawName.Contains(".base."))
            {
                try
                {
                    kaseyaDetails.CompanyName = rawName.Replace(".base.", "|").Split('|')[1];
                }
                catch
                {
                    kaseyaDetails.CompanyName = rawName;
                }
            }
            else if (rawName.Contains(".root."))
            {
                try
                {
                    rawName = rawName.Replace(".root.", "|").Split('|')[1];
                    kaseyaDetails.CompanyName = rawName.Split('.')[0];
                }
                catch
                {
                    kaseyaDetails.CompanyName = rawName;
                }
            }
            else if (rawName.Contains(".unknown."))
            {
                try
                {
                    rawName = rawName.Replace(".unknown.", "|").Split('|')[1];
                    kaseyaDetails.CompanyName = rawName.Split('.')[0];
                }
                catch
                {
                    kaseyaDetails.CompanyName = rawName;
                }
            }
            else
            {
                try
                {
                    var rawNameParts = rawName.Split('.');
                    var numberOfParts = rawNameParts.Length;

                    if (numberOfParts > 2)
                    {
                        if (rawNameParts[numberOfParts - 3].ToLower() == Environment.MachineName.ToLower())
                        {
                            kaseyaDetails.CompanyName = rawNameParts[numberOfParts - 1];
                            kaseyaDetails.GroupName = rawNameParts[numberOfParts - 2];
                        }
                        else
                        {
                            kaseyaDetails.CompanyName = rawNameParts[numberOfParts - 2];
                            kaseyaDetails.GroupName = rawNameParts[numberOfParts - 3];
                        }
                    }
                    else
                    {
                        kaseyaDetails.CompanyName = rawNameParts[0];
                    }

                }
                catch
                {
                    kaseyaDetails.CompanyName = rawName;
                }
            }
            // Generic group names are cleared so that Main does not prefix them. The comparison is
            // case-sensitive, so "Servers" with a capital letter is kept.
            if (kaseyaDetails.GroupName == "workstations" || kaseyaDetails.GroupName == "wrkstns" || kaseyaDetails.GroupName == "wks" || kaseyaDetails.GroupName == "ws" || kaseyaDetails.GroupName == "w" ||
                kaseyaDetails.GroupName == "servers" || kaseyaDetails.GroupName == "srvrs" || kaseyaDetails.GroupName == "srvr" || kaseyaDetails.GroupName == "svrs" || kaseyaDetails.GroupName == "svr" || kaseyaDetails.GroupName == "s" ||
                kaseyaDetails.GroupName == "ungrouped" || kaseyaDetails.GroupName == "main" || kaseyaDetails.GroupName == "computers" || kaseyaDetails.GroupName == "c")
                kaseyaDetails.GroupName = "";

            return kaseyaDetails;
        }

        /// <summary>
        /// Both fields start as empty strings, so Main's IsNullOrEmpty checks work even when a
        /// branch sets only the company.
        /// </summary>
        public class KaseyaRMMDetails
        {
            public string CompanyName = "";
            public string GroupName = "";
        }
        /// <summary>
        /// Refused while PreventStop is 1. Otherwise it runs the MSI removal, deletes the services,
        /// kills their processes, and retries file and folder deletion every two seconds for up to
        /// three minutes. Finally it notifies the server and strips the registry entries.
        /// </summary>
        public static void Uninstall()
        {
            if (TamperProtectionEnabled())
            {
                Console.WriteLine("Tamper Protection must be disabled before uninstalling");
                return;
            }

            var upgradeCode_x64 = "{5E779FFB-8C8D-4E8B-A221-F5D9E3EEE912}";
            var upgradeCode_x86 = "{97682b35-4761-4b39-8f8a-6ce6dcf8f425}";
            var upgradeCode_v5 = "{EC7E68BB-681E-40C4-A741-E6104A33CB69}";
            var upgradeCode_v6 = "{35CE1018-394B-4038-9FAD-F73540CFA5FE}";

            // Passes the four upgrade codes defined above and false to
            // MSIUninstall.CompleteMSIUninstall.
            StubInstallerV3.MSIUninstaller.MSIUninstall.CompleteMSIUninstall(upgradeCode_x64, upgradeCode_x86, upgradeCode_v5, upgradeCode_v6, false);

            // Services are stopped and deleted before the processes are killed and the files
            // removed, so the service executables are no longer running when deletion is
            // attempted.
            DeleteService(HealthServiceName);

            try
            {
                RunCommand(System.Environment.SystemDirectory + @"\taskkill /im:healthservice.exe");
            }
            catch { }

            DeleteService("EvroRiaService");
            DeleteService("EvroRiaDriver");
            DeleteService("EvroRiaRemediator");

            var di = new DirectoryInfo(@"C:\Program Files\EvroRia\");

            Console.WriteLine("Stopping EvroRia Tray");
            try
            {
                // All kills share one try, so the first failure, such as access being denied,
                // skips the remaining kills.
                foreach (var process in Process.GetProcessesByName("EvroRiaTray"))
                {
                    process.Kill();
                }
                foreach (var process in Process.GetProcessesByName("EvroRiaService"))
                {
                    process.Kill();
                }
                foreach (var process in Process.GetProcessesByName("EvroRiaDriver"))
                {
                    process.Kill();
                }
                foreach (var process in Process.GetProcessesByName("EvroRiaRemediator"))
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            var timeout = DateTime.UtcNow.AddMinutes(3);

            Console.Write("Removing EvroRia Files");

            var strStartMenu = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\EvroRia.lnk";

            var driversEtcFilesToRemove = new List<string>();
            // The list of matching rules files is taken once, before the loop, and each pass
            // deletes from that fixed list.
            driversEtcFilesToRemove.AddRange(Directory.GetFiles(AppPaths.DriversEtcFolderPath, "EvroRiaPersistentRules*"));

            // Picks the first driver-store folder whose name starts with "evroriadriver.inf_",
            // ignoring case. When there is none the result is null, and Directory.Exists(null)
            // returns false, so the later deletion is skipped.
            var driverRepositoryFolderPath = Directory.GetDirectories(AppPaths.DriverInfRepositoryFolderPath).FirstOrDefault(s => Path.GetFileName(s).StartsWith("evroriadriver.inf_", StringComparison.OrdinalIgnoreCase)); ;

            var foldersToRemove = new List<string>() { @"C:\Program Files\HealthTLService\", @"C:\Program Files\EvroRia\", @"C:\ProgramData\EvroRia", AppPaths.AppDataLocalFolderPath, AppPaths.AppDataRoamingFolderPath };

            // One pass deletes everything in a fixed order. Any exception moves to the catch, and
            // the loop ends after the first pass that completes without one.
            while (timeout > DateTime.UtcNow)
            {
                Thread.Sleep(2000);
                try
                {
                    Console.Write(".");
                    foreach (var folder in foldersToRemove)
                    {
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                        }
                    }
                    if (File.Exists(AppPaths.DriverSysPath))
                    {
                        try
                        {
                            RunCommand("takeown /f " + AppPaths.DriverSysPath + " /a");
                            RunCommand("icacls " + AppPaths.DriverSysPath + " /grant administrators:F");
                        }
                        catch { }
                        File.Delete(AppPaths.DriverSysPath);
                    }
                    Console.Write(".");
                    foreach (var f in driversEtcFilesToRemove)
                    {
                        File.Delete(f);
                    }
                    if (File.Exists(strStartMenu))
                    {
                        File.Delete(strStartMenu);
                    }
                    Console.Write(".");

                    DeleteDriver();

                    if (Directory.Exists(driverRepositoryFolderPath))
                    {
                        Directory.Delete(driverRepositoryFolderPath, true);
                    }
                }
                catch
                {
                    // A pass that threw still ends the loop when every target is already gone.
                    // Otherwise the loop retries after the next two-second sleep, until the
                    // three-minute deadline.
                    if (!File.Exists(AppPaths.DriverSysPath) && !File.Exists(strStartMenu) && foldersToRemove.All(f => !Directory.Exists(f)) && driversEtcFilesToRemove.All(p => !File.Exists(p)) && !Directory.Exists(driverRepositoryFolderPath))
                    {
                        break;
                    }
                    continue;
                }

                break;
            }

            Console.WriteLine("");
            RemoveFromPortal();
            DeleteRegistryKeys();
            Console.WriteLine("EvroRia successfully uninstalled");
        }

        /// <summary>
        /// Returns early when the file is absent. With the file present, takeown and icacls are
        /// chained with &amp;&amp; so the grant to the current user runs only if taking ownership
        /// succeeded. An exception from File.Delete propagates to Uninstall's retry loop.
        /// </summary>
        private static void DeleteDriver()
        {
            // If not found, simply return as no need to run the uninstall process
            if (!File.Exists(AppPaths.DriverSysPath))
            {
                return;
            }

            RunCommand("takeown /f " + AppPaths.DriverSysPath + " && icacls " + AppPaths.DriverSysPath + " /grant " + Environment.UserName + ":F");

            // Proceed to delete the file
            File.Delete(AppPaths.DriverSysPath);
        }

        /// <summary>
        /// Does nothing when the service is absent. The silent flag suppresses only the progress
        /// lines, not error output. sc delete may only mark a service for deletion, which is why
        /// Main checks DoesServiceExist again afterwards.
        /// </summary>
        public static void DeleteService(string name, bool silent = false)
        {
            try
            {
                if (DoesServiceExist(name))
                {
                    try
                    {
                        if (!silent)
                        {
                            Console.WriteLine("Stopping Service " + name);
                        }

                        RunCommand(System.Environment.SystemDirectory + @"\net stop " + name);
                        if (!silent)
                        {
                            Console.WriteLine("Removing " + name);
                        }

                        RunCommand(System.Environment.SystemDirectory + @"\sc.exe delete " + name);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Requires both ComputerId and ComputerAuthKey in the registry. It POSTs an empty body to
        /// the current APIUrl, so it must run before DeleteRegistryKeys removes those values. Any
        /// failure prints a single message.
        /// </summary>
        private static void RemoveFromPortal()
        {
            try
            {
                var computerId = "";
                var authKey = "";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvroRia", false);
                if (key != null)
                {
                    computerId = (string)key.GetValue("ComputerId", "");
                    authKey = (string)key.GetValue("ComputerAuthKey", "");
                    key.Close();
                }
                if (!String.IsNullOrEmpty(computerId) && !String.IsNullOrEmpty(authKey))
                {
                    var versionUrl = APIUrl + "/removecomputer.ashx?computerid=" + computerId;
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("authKey", authKey);
                        client.UploadString(versionUrl, "");
                        Console.WriteLine("Computer removed from EvroRia Portal");
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Unable to remove from the EvroRia Portal");
            }
        }

        /// <summary>
        /// Collects names under HKLM and HKEY_USERS that contain "evroria", plus fixed entries.
        /// Names gathered with isValue set to true are passed to Reg.DeleteKey with true, and
        /// subkey names with false. The user-specific paths are built from the SID that
        /// GetLoggedInUserSID returns.
        /// </summary>
        public static void DeleteRegistryKeys()
        {
            Console.WriteLine("Removing Registry Items");

            var userSID = GetLoggedInUserSID();

            var pathsToDeleteFromUsers = new Dictionary<string, List<string>>();

            var x64PathPair = GetEvroRiaPathToDelete(RegistryHive.Users, $@"{userSID}\Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store", true);
            // A default pair, with a null key and a null list, means nothing was found or the key
            // was unreadable. It must be skipped, because Dictionary.Add throws on a null key.
            if (!x64PathPair.Equals(default(KeyValuePair<string, List<string>>)))
            {
                pathsToDeleteFromUsers.Add(x64PathPair.Key, x64PathPair.Value);
            }

            var keyNameToSubKeyName = new Dictionary<string, List<string>>()
            {
                {@"SOFTWARE", new List<string>() {"EvroRia"} },
                {@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\PnpLockdownFiles", new List<string>() {@"%SystemRoot%/System32/drivers/EvroRiaDriver.sys"} },
                {@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Setup\PnpLockdownFiles", new List<string>() {@"%SystemRoot%/System32/drivers/EvroRiaDriver.sys"} },
                {@"SOFTWARE\Microsoft\RADAR\HeapLeakDetection\DiagnosedApplications", new List<string>() {"EvroRiaService.exe"} },
                {@"SYSTEM\ControlSet001\Services\EventLog\Application", new List<string>() {"EvroRiaService"} },
                {@"SYSTEM\CurrentControlSet\Services\EventLog\Application", new List<string>() {"EvroRiaService"} },
            };

            var locMach_Tracing_PathPair = GetEvroRiaPathToDelete(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Tracing", false);

            if (!locMach_Tracing_PathPair.Equals(default(KeyValuePair<string, List<string>>)))
            {
                keyNameToSubKeyName.Add(locMach_Tracing_PathPair.Key, locMach_Tracing_PathPair.Value);
            }

            var currKeyNameToSubKeyName = new Dictionary<string, List<string>>()
            {
                {@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", new List<string>() { "EvroRiaTray" } },
            };

            var locMach_BAMState_W_PathPair = GetEvroRiaPathToDelete(RegistryHive.LocalMachine, $@"SYSTEM\ControlSet001\Services\bam\State\UserSettings\{userSID}", true);
            if (!locMach_BAMState_W_PathPair.Equals(default(KeyValuePair<string, List<string>>)))
            {
                currKeyNameToSubKeyName.Add(locMach_BAMState_W_PathPair.Key, locMach_BAMState_W_PathPair.Value);
            }

            var locMach_BAMState_No_W_PathPair = GetEvroRiaPathToDelete(RegistryHive.LocalMachine, $@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings\{userSID}", true);
            if (!locMach_BAMState_No_W_PathPair.Equals(default(KeyValuePair<string, List<string>>)))
            {
                currKeyNameToSubKeyName.Add(locMach_BAMState_No_W_PathPair.Key, locMach_BAMState_No_W_PathPair.Value);
            }


            // One try covers every deletion, so the first exception skips all the remaining
            // deletions without any message.
            try
            {
                foreach (var pair in keyNameToSubKeyName)
                {
                    pair.Value.ForEach(s => Reg.DeleteKey(RegistryHive.LocalMachine, pair.Key, s, false));
                }
                foreach (var pair in currKeyNameToSubKeyName)
                {
                    pair.Value.ForEach(s => Reg.DeleteKey(RegistryHive.LocalMachine, pair.Key, s, true));
                }
                foreach (var pair in pathsToDeleteFromUsers)
                {
                    pair.Value.ForEach(s => Reg.DeleteKey(RegistryHive.Users, pair.Key, s, true));
                }
            }
            catch { }

            Console.WriteLine("Registry Items were removed");
        }

        /// <summary>
        /// Returns the key path together with the names that contain "evroria" in any case. isValue
        /// chooses value names or subkey names. A SecurityException returns the default pair
        /// silently, while other errors are printed first.
        /// </summary>
        private static KeyValuePair<string, List<string>> GetEvroRiaPathToDelete(RegistryHive registryHive, string keyName, bool isValue = false)
        {
            try
            {
                using (var pathKey = Reg.GetKey(registryHive, keyName))
                {
                    if (pathKey != null)
                    {
                        var arrayToChooseFrom = isValue ? pathKey.GetValueNames() : pathKey.GetSubKeyNames();
                        return new KeyValuePair<string, List<string>>(keyName, new List<string>(arrayToChooseFrom.Where(v => v.ToLower().Contains("evroria"))));
                    }
                    return default(KeyValuePair<string, List<string>>);
                }
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetEvroRiaPathToDelete: Registry key " + keyName + " cannot be accessed. " + ex.Message);
            }
            return default(KeyValuePair<string, List<string>>);
        }

        /// <summary>
        /// Compares the current Windows identity name with LoggedOnSAMUser in each LogonUI session
        /// subkey and returns that session's LoggedOnUserSID. It returns null when access fails and
        /// an empty string when no session matches. The subkeys are opened writable, and a
        /// permission refusal lands in the SecurityException catch.
        /// </summary>
        private static string GetLoggedInUserSID()
        {
            var windowsCurrentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            try
            {
                using (var key = Reg.GetKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData"))
                {
                    if (key != null)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            using (var subKey = key.OpenSubKey(subKeyName, true))
                            {
                                foreach (var valueName in subKey.GetValueNames())
                                {
                                    if (valueName == "LoggedOnSAMUser" && subKey.GetValue(valueName).ToString().Equals(windowsCurrentUser, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return subKey.GetValue("LoggedOnUserSID").ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"GetLoggedInUserSID: Registry key ""SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData cannot be accessed"". " + ex.Message);
                return null;
            }

            return string.Empty;
        }
    }
}
