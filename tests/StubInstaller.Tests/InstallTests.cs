using System.IO;
using Xunit;

namespace StubInstaller.Tests
{
    public class InstallTests : IClassFixture<CloudStandIn>
    {
        /// <summary>
        /// Written as hive abbreviation then subkeys, the form Pc.KeyFile splits on backslashes.
        /// </summary>
        private const string EvroRiaKey = @"HKLM\SOFTWARE\EvroRia";
        private readonly CloudStandIn cloud;

        public InstallTests(CloudStandIn cloud)
        {
            this.cloud = cloud;
        }

        /// <summary>
        /// Each service must have a services.tsv line "Name\tType\tStart\tStatus\tBinPath" with the
        /// given type and status Running, whatever its start value. (?m) lets ^ match at each line
        /// start, so a service counts anywhere in the table.
        /// </summary>
        private static void AssertAgentInstalled(Pc pc, string groupKey, string healthServiceName = "HealthTLService")
        {
            Assert.Equal(groupKey, pc.GetValue(EvroRiaKey, "GroupKey"));
            Assert.Equal("1", pc.GetValue(EvroRiaKey, "MonitorMode"));
            foreach (var service in new[] { "EvroRiaDriver\tkernel", "EvroRiaService\town", healthServiceName + "\town" })
                Assert.Matches($"(?m)^{service}\t[^\t]*\tRunning\t", pc.Services);
        }

        [Fact]
        public void InstallKey_InstallsDriverServiceTrayAndHealthService()
        {
            using (var pc = new Pc())
            {
                pc.Run("installkey=" + CloudStandIn.ContosoWorkstations, "apiurl=" + cloud.Url);

                AssertAgentInstalled(pc, CloudStandIn.ContosoWorkstations);
                // The driver is saved as threatlockerdriver.sys, though the repository file is
                // named EvroRiaDriver_sys.bin; all files come from the 9.1.2/AMD64 folder.
                Assert.Equal(CloudStandIn.Repository(@"9.1.2/AMD64/EvroRiaDriver_sys.bin"), File.ReadAllBytes(pc.OnDisk(@"C:\Program Files\EvroRia\threatlockerdriver.sys")));
                Assert.Equal(CloudStandIn.Repository(@"9.1.2/AMD64/EvroRiaService_exe.bin"), File.ReadAllBytes(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaService.exe")));
                Assert.Equal(CloudStandIn.Repository(@"9.1.2/AMD64/EvroRiaService_exe_config.bin"), File.ReadAllBytes(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaService.exe.config")));
                Assert.Equal(CloudStandIn.Repository(@"9.1.2/AMD64/EvroRiaTray_exe.bin"), File.ReadAllBytes(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaTray.exe")));
                Assert.Equal(CloudStandIn.Repository(@"healthservice/AMD64/HealthService_exe.bin"), File.ReadAllBytes(pc.OnDisk(@"C:\Program Files\HealthTLService\HealthService.exe")));
                Assert.Equal(@"C:\Program Files\EvroRia\EvroRiaTray.exe", pc.GetValue(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "EvroRiaTray"));
            }
        }

        [Fact]
        public void UnknownInstallKey_InstallsNothing()
        {
            using (var pc = new Pc())
            {
                Assert.Contains("Invalid group key provided", pc.Run("installkey=UNKNOWNGROUPKEY000000001", "apiurl=" + cloud.Url));
                Assert.Contains("Invalid group key provided", pc.Run("installkey=" + CloudStandIn.ContosoWorkstations, "apiurl=" + cloud.Url + "missing/"));
                // An empty string means no services.tsv was ever written.
                Assert.Equal("", pc.Services);
                Assert.False(File.Exists(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaService.exe")));
            }
        }

        [Fact]
        public void InstallKeyInFileName_Installs()
        {
            using (var pc = new Pc())
            {
                // No installkey argument: the key must come from the copied file's name, between
                // the underscores.
                pc.RunAs($"StubInstaller_{CloudStandIn.ContosoWorkstations}_a.exe", "apiurl=" + cloud.Url);
                AssertAgentInstalled(pc, CloudStandIn.ContosoWorkstations);
            }
        }

        [Fact]
        public void Provisioning_MakesTheOrganizationAndInstalls()
        {
            using (var pc = new Pc())
            {
                var output = pc.Run("authkey=PARTNER-PROVISIONING-KEY-0001", "email=it@northwind.example", "timezone=UTC", "company=Northwind", "groupname=Finance", "apiurl=" + cloud.Url);

                Assert.Contains("Organization provision successful", output);
                AssertAgentInstalled(pc, pc.GetValue(EvroRiaKey, "GroupKey"));
                // A new group key is the first 24 of the 32 hex digits of a Guid in "N" form,
                // uppercased, hence this pattern.
                Assert.Matches("^[0-9A-F]{24}$", pc.GetValue(EvroRiaKey, "GroupKey"));
            }
        }

        [Fact]
        public void ProvisioningWithAnUnknownPartnerKey_InstallsNothing()
        {
            using (var pc = new Pc())
            {
                // This partner key is not in the list, so provisioning gets 401 and no group key
                // is ever stored.
                var output = pc.Run("authkey=NOT-A-PARTNER", "email=it@northwind.example", "timezone=UTC", "company=Northwind", "apiurl=" + cloud.Url);

                Assert.Contains("Organization provision unsuccessful", output);
                Assert.Contains("Unable to get group key from registry", output);
                Assert.Equal("", pc.Services);
            }
        }

        [Fact]
        public void ApiKeyWithKaseya_TakesCompanyAndGroupFromTheMachineGroupName()
        {
            using (var pc = new Pc())
            {
                pc.Run("key=" + CloudStandIn.ContosoApiKey, "company=finance.Contoso.tenant", "groupname=Workstations", "rmm=kaseya", "apiurl=" + cloud.Url);

                var groupKey = pc.GetValue(EvroRiaKey, "GroupKey");
                AssertAgentInstalled(pc, groupKey);
                Assert.Contains("InstallKey:" + groupKey, cloud.GroupKeyOf("Contoso", "finance - Workstations"));
            }
        }

        [Fact]
        public void ApiKeyWithContinuum_TakesTheCompanyFromTheSiteName()
        {
            using (var pc = new Pc())
            {
                // Written before the run, as Continuum's agent would have left it, so the
                // installer finds the company there.
                pc.SetValue(@"HKLM\SOFTWARE\WOW6432Node\SAAZOD", "SITENAME", "Contoso");
                pc.Run("key=" + CloudStandIn.ContosoApiKey, "groupname=Servers", "rmm=continuum", "apiurl=" + cloud.Url);
                AssertAgentInstalled(pc, "CONTOSOSERVERS0000000001");
            }
        }

        [Fact]
        public void SecondRun_InstallsTheHealthServiceOnly()
        {
            using (var pc = new Pc())
            {
                pc.Run("installkey=" + CloudStandIn.ContosoWorkstations, "apiurl=" + cloud.Url);
                // Deleted so that the second run's missing tray file shows whether the agent
                // install step ran again.
                File.Delete(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaTray.exe"));

                var output = pc.Run("installkey=" + CloudStandIn.ContosoWorkstations, "apiurl=" + cloud.Url);

                Assert.Contains("Service Already Installed", output);
                Assert.Contains("Installing Health Service", output);
                Assert.DoesNotContain("Installing Service", output);
                Assert.False(File.Exists(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaTray.exe")));
                AssertAgentInstalled(pc, CloudStandIn.ContosoWorkstations);
            }
        }

        [Fact]
        public void ProxyUrl_TakesEveryRequestThroughTheProxy()
        {
            using (var pc = new Pc())
            {
                pc.Run("installkey=" + CloudStandIn.ContosoWorkstations, "apiurl=http://127.0.0.1:9/", "proxyurl=" + cloud.Url.TrimEnd('/'));

                // Stored with a trailing slash, although it was given without one.
                Assert.Equal(cloud.Url, pc.GetValue(EvroRiaKey, "ProxyURL"));
                AssertAgentInstalled(pc, CloudStandIn.ContosoWorkstations);
            }
            using (var pc = new Pc())
            {
                // Without a reachable proxy the install stops, and the message shows the proxy URL
                // with a slash added.
                Assert.Contains("Proxy Unavailable: http://127.0.0.1:9/", pc.Run("installkey=" + CloudStandIn.ContosoWorkstations, "proxyurl=http://127.0.0.1:9"));
                Assert.Equal("", pc.Services);
            }
        }

        [Fact]
        public void ProxySettingUrl_MakesTheCloudTheWebProxy()
        {
            using (var pc = new Pc())
            {
                pc.Run("installkey=" + CloudStandIn.ContosoWorkstations, "apiurl=http://cloud.evroria.test/", "proxysettingurl=" + cloud.Url);

                AssertAgentInstalled(pc, CloudStandIn.ContosoWorkstations);
                // The logged target keeps the doubled slash from joining the API URL's trailing
                // slash with a path that starts with one.
                Assert.Contains("GET http://cloud.evroria.test//repository/9.1.2/AMD64/EvroRiaService_exe.bin -> 200", cloud.Requests);
            }
        }

        [Fact]
        public void ServiceNameCustomValuesAndInstance_AreSaved()
        {
            using (var pc = new Pc())
            {
                // servicename loses its space and "!" to become AcmeHealth. customvalue "a:1, b:2"
                // becomes two values under CustomValues.
                pc.Run("installkey=FABRIKAMWORKSTATIONS0001", "servicename=Acme Health!", "customvalue=a:1, b:2", "apiurl=" + cloud.Url, "instance=eu");

                AssertAgentInstalled(pc, "FABRIKAMWORKSTATIONS0001", "AcmeHealth");
                Assert.Equal("AcmeHealth", pc.GetValue(EvroRiaKey, "HealthServiceName"));
                Assert.Equal("1", pc.GetValue(@"HKLM\SOFTWARE\EvroRia\CustomValues", "a"));
                Assert.Equal("2", pc.GetValue(@"HKLM\SOFTWARE\EvroRia\CustomValues", "b"));
                Assert.Equal("{\"Address\":\"proxy.fabrikam.example:8080\"}", pc.GetValue(EvroRiaKey, "ProxySetting"));
                // The API URL given is saved as the only server, with cost 100.
                Assert.Equal("[{\"name\":\"" + cloud.Url + "\",\"cost\":100}]", pc.GetValue(EvroRiaKey, "APIServers"));
            }
        }
    }
}
