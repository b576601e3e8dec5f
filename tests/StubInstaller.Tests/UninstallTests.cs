using StubInstallerV3.MSIUninstaller;
using System;
using System.IO;
using Xunit;

namespace StubInstaller.Tests
{
    /// <summary>
    /// Through IClassFixture, xUnit creates one CloudStandIn for the class and hands that same
    /// instance to the constructor for both tests.
    /// </summary>
    public class UninstallTests : IClassFixture<CloudStandIn>
    {
        private const string AgentFile = @"C:\Program Files\EvroRia\EvroRiaAgent.dll";
        private const string RemediatorFile = @"C:\Program Files\EvroRia\Remediator.exe";
        private const string PackedRemediatorCode = "ED0C0E2B111122243833494455556666";
        /// <summary>
        /// The packed product code is appended to this prefix to form the remediator's per-product
        /// key under the S-1-5-18 hive.
        /// </summary>
        private const string InstallerProducts = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\";
        /// <summary>
        /// This entry's DisplayName differs from the MSI product name, so the uninstall has to
        /// remove it by key rather than by product name.
        /// </summary>
        private const string UninstallEntry = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvroRia";
        private const string AgentUninstallEntry = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AgentSetup";
        private readonly CloudStandIn cloud;

        public UninstallTests(CloudStandIn cloud)
        {
            this.cloud = cloud;
        }

        // the agent as installed: an "EvroRia ..." MSI product, and one under the v6 upgrade code whose
        // package is missing, each with a file and a registry value as components; its services,
        // uninstall entries (the product's under another name than its own) and portal computer
        private static void InstallAgent(Pc pc)
        {
            Directory.CreateDirectory(pc.OnDisk("msi"));
            File.WriteAllText(pc.OnDisk(@"msi/agent"), "ProductCode={A1E0C0DE-1111-4222-8333-944455556666}\nProductName=EvroRia Agent\nProductVersion=9.1.2\nAssignmentType=1\nUpgradeCode={11111111-2222-3333-4444-555555555555}\n"
                + "Component={C1000000-0000-0000-0000-000000000001}\t" + AgentFile + "\nComponent={C1000000-0000-0000-0000-000000000002}\t02:\\SOFTWARE\\EvroRiaAgent\\Version\n");
            // PackageMissing=yes marks this product as having no package. Its UpgradeCode is the
            // same as the fourth code passed to CompleteMSIUninstall in the read-only test.
            File.WriteAllText(pc.OnDisk(@"msi/remediator"), "ProductCode={B2E0C0DE-1111-4222-8333-944455556666}\nProductName=Agent Remediator\nProductVersion=9.1.2\nAssignmentType=1\nUpgradeCode={35CE1018-394B-4038-9FAD-F73540CFA5FE}\nPackageMissing=yes\n"
                + "Component={C2000000-0000-0000-0000-000000000001}\t" + RemediatorFile + "\nComponent={C2000000-0000-0000-0000-000000000002}\t02:\\SOFTWARE\\Remediator\\InstallPath\n");
            File.WriteAllText(pc.OnDisk(AgentFile), "agent");
            File.WriteAllText(pc.OnDisk(RemediatorFile), "remediator");
            pc.SetValue(@"HKLM\SOFTWARE\EvroRiaAgent", "Version", "9.1.2");
            pc.SetValue(@"HKLM\SOFTWARE\Remediator", "InstallPath", @"C:\Program Files\EvroRia");
            // Keep is not listed as a component, and the first test asserts it survives. This
            // shows that only component values are removed, not their whole key.
            pc.SetValue(@"HKLM\SOFTWARE\Remediator", "Keep", "yes");
            pc.SetValue(InstallerProducts + PackedRemediatorCode + @"\InstallProperties", "DisplayName", "Agent Remediator");
            pc.SetValue(@"HKCR\Installer\Products\" + PackedRemediatorCode, "ProductName", "Agent Remediator");
            pc.SetValue(UninstallEntry, "DisplayName", "EvroRia");
            pc.SetValue(UninstallEntry, "UninstallString", @"C:\Program Files\EvroRia\StubInstaller.exe uninstall");
            pc.SetValue(AgentUninstallEntry, "DisplayName", "EvroRia Agent");
            pc.SetValue(AgentUninstallEntry, "Publisher", "EvroRia");
            pc.SetValue(@"HKLM\SOFTWARE\EvroRia", "ComputerId", "2f6a9c1e-1111-4b9b-9c1e-000000000001");
            pc.SetValue(@"HKLM\SOFTWARE\EvroRia", "ComputerAuthKey", "COMPUTER-AUTH-KEY-0001");
            // Each row is tab-separated and ends in a trailing tab. All three rows are expected to
            // be gone, leaving Services empty.
            File.WriteAllText(pc.OnDisk("services.tsv"), "EvroRiaDriver\tkernel\tdemand\tRunning\t\nEvroRiaService\town\tauto\tRunning\t\nHealthTLService\town\tdelayed-auto\tRunning\t\n");
        }

        [Fact]
        public void Uninstall_RemovesProductsLeftoversServicesPortalComputerAndRegistry()
        {
            using (var pc = new Pc())
            {
                InstallAgent(pc);
                // This registration has no ProductCode, yet the uninstall is still expected to
                // report success.
                File.WriteAllText(pc.OnDisk(@"msi/zz-corrupt"), "ProductName=Corrupt registration\n");

                var output = pc.Run("uninstall", "apiurl=" + cloud.Url);

                Assert.Contains("EvroRia successfully uninstalled", output);
                Assert.False(File.Exists(pc.OnDisk(@"msi/agent")));
                Assert.False(File.Exists(pc.OnDisk(AgentFile)));
                Assert.False(File.Exists(pc.OnDisk(RemediatorFile)));
                Assert.Null(pc.GetValue(@"HKLM\SOFTWARE\Remediator", "InstallPath"));
                Assert.Equal("yes", pc.GetValue(@"HKLM\SOFTWARE\Remediator", "Keep"));
                Assert.False(pc.KeyExists(InstallerProducts + PackedRemediatorCode));
                Assert.False(pc.KeyExists(@"HKCR\Installer\Products\" + PackedRemediatorCode));
                Assert.Null(pc.GetValue(UninstallEntry, "DisplayName"));
                Assert.Null(pc.GetValue(UninstallEntry, "UninstallString"));
                Assert.Null(pc.GetValue(AgentUninstallEntry, "DisplayName"));
                Assert.Null(pc.GetValue(AgentUninstallEntry, "Publisher"));
                Assert.Equal("", pc.Services);
                Assert.Contains("POST //removecomputer.ashx?computerid=2f6a9c1e-1111-4b9b-9c1e-000000000001 -> 200", cloud.Requests);
                Assert.False(pc.KeyExists(@"HKLM\SOFTWARE\EvroRia"));
            }
        }

        [Fact]
        public void ReadOnlyCompleteMSIUninstall_ReportsWhatItWouldRemoveAndChangesNothing()
        {
            using (var pc = new Pc())
            {
                InstallAgent(pc);
                // This value is written before the snapshot, so only what CompleteMSIUninstall
                // does can make the two snapshots differ.
                pc.SetValue(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "PROCESSOR_ARCHITECTURE", "AMD64");
                var before = Snapshot(pc);

                var log = pc.InProgramDomain(() => MSIUninstall.CompleteMSIUninstall("{5E779FFB-8C8D-4E8B-A221-F5D9E3EEE912}", "{97682b35-4761-4b39-8f8a-6ce6dcf8f425}",
                    "{EC7E68BB-681E-40C4-A741-E6104A33CB69}", "{35CE1018-394B-4038-9FAD-F73540CFA5FE}", readOnly: true));

                Assert.Contains("> EvroRia Agent  -  {A1E0C0DE-1111-4222-8333-944455556666}", log);
                Assert.Contains("> Agent Remediator  -  {B2E0C0DE-1111-4222-8333-944455556666}", log);
                Assert.Contains("deleting HKCR:Installer\\Products\\" + PackedRemediatorCode, log);
                Assert.Contains("Deleting " + AgentFile, log);
                Assert.Contains("Deleting " + RemediatorFile, log);
                Assert.Contains(@"delete HKLM:\SOFTWARE\Remediator \ InstallPath", log);
                // The logged key path is upper-cased while the value name keeps its case, so this
                // literal must match exactly.
                Assert.Contains(@"delete HKLM:\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\UNINSTALL\EVRORIA \ DisplayName", log);
                // Equal snapshots mean no file under the folder was added, removed or changed,
                // apart from those ending in last-btime.
                Assert.Equal(before, Snapshot(pc));
            }
        }

        private static string Snapshot(Pc pc)
        {
            var snapshot = "";
            // The search is recursive, so files in subfolders such as msi are included too.
            foreach (var file in Directory.GetFiles(pc.Folder, "*", SearchOption.AllDirectories))
                if (!file.EndsWith("last-btime"))
                    snapshot += file + "=" + File.ReadAllText(file) + "\n";
            // An empty folder yields an empty string.
            return snapshot;
        }
    }
}
