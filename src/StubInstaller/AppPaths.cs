/*
 * Holds fixed install locations for the installer. Folder constants and read-only static
 * properties cover the service, tray, consent, elevation UI, health service and driver files,
 * along with system and per-user data folders.
 */
using System;

namespace StubInstaller
{
    internal class AppPaths
    {
        /// <summary>
        /// The first three folder constants end in a backslash so a file name can be appended
        /// directly, but ProgramDataFolderPath does not, so callers must add one.
        /// </summary>
        public const string ServiceFolderPath = "C:\\Program Files\\EvroRia\\";
        public const string HealthServiceFolderPath = "C:\\Program Files\\HealthTLService\\";
        public const string OldHealthServiceFolderPath = "C:\\ProgramData\\HealthTService\\";
        public const string ProgramDataFolderPath = "C:\\ProgramData\\EvroRia";

        private static string _driverAppPath = "C:\\Program Files\\EvroRia\\threatlockerdriver.sys";
        /// <summary>
        /// Built once from Environment.SystemDirectory when the type is first used, unlike the
        /// folder properties below, which read it again on every access.
        /// </summary>
        private static string _driverSysPath = Environment.SystemDirectory + "\\drivers\\threatlockerdriver.sys";
        private static string _servicePath = "C:\\Program Files\\EvroRia\\EvroRiaService.exe";
        private static string _trayPath = "C:\\Program Files\\EvroRia\\EvroRiaTray.exe";
        private static string _consentPath = "C:\\Program Files\\EvroRia\\threatlockerconsent.exe";
        private static string _elevationUIPath = "C:\\Program Files\\EvroRia\\threatlockerelevationui.exe";
        private static string _healthServicePath = "C:\\Program Files\\HealthTLService\\HealthService.exe";


        #region Paths

        public static string DriverAppPath { get => _driverAppPath; }


        public static string DriverSysPath { get => _driverSysPath; }


        public static string ServicePath { get => _servicePath; }


        public static string ConsentPath { get => _consentPath; }


        public static string ElevationUIPath { get => _elevationUIPath; }


        public static string HealthServicePath { get => _healthServicePath; }


        public static string TrayPath { get => _trayPath; }


        public static string DriverInfRepositoryFolderPath { get => Environment.SystemDirectory + "\\DriverStore\\FileRepository"; }

        public static string DriversEtcFolderPath { get => Environment.SystemDirectory + "\\Drivers\\etc"; }


        /// <summary>
        /// Resolved for the account running this process, so the folder belongs to that account's
        /// profile.
        /// </summary>
        public static string AppDataLocalFolderPath { get => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\EvroRia"; }


        public static string AppDataRoamingFolderPath { get => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\EvroRia"; }

        #endregion        
    }

    /// <summary>
    /// Both members may be null, and nothing here sets or checks them.
    /// </summary>
    public class ClientProvisionGroup
    {
        public string? TLVersion { get; set; }
        public string? InstallKey { get; set; }
    }
}
