/*
 * Checks the cases in which the installer must refuse and change nothing. A machine of another
 * processor architecture, set through the registry's environment key, gets its refusal message.
 * Arguments that name no install method, and URL arguments that are not valid, are reported. An
 * uninstall under tamper protection leaves the agent's file, service and registry value in place.
 */
using System.IO;
using Xunit;

namespace StubInstaller.Tests
{
    public class RefusalTests
    {
        [Theory]
        [InlineData("ARM64", "This installer is incompatible with devices running ARM processors.")]
        [InlineData("x86", "This installer is only for x64 operating systems")]
        public void MachinesItIsNotForAreRefused(string processorArchitecture, string refusal)
        {
            using (var pc = new Pc())
            {
                // The architecture is read from the PC's registry, so it is written there before
                // the run.
                pc.SetValue(@"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "PROCESSOR_ARCHITECTURE", processorArchitecture);
                var output = pc.Run("installkey=K");
                Assert.Contains(refusal, output);
                // The refusal must come without this text anywhere in the output.
                Assert.DoesNotContain("argument 0", output);
            }
        }

        [Fact]
        public void NoArgumentsIsNoSupportedInstallMethod()
        {
            using (var pc = new Pc())
            {
                Assert.Contains("No supported install method detected", pc.Run());
                // The copy's name has an underscore part that holds no key, so the file name gives
                // no install method either.
                Assert.Contains("No supported install method detected", pc.RunAs("StubInstaller_copy.exe"));
            }
        }

        [Fact]
        public void InvalidUrlArgumentsAreRefused()
        {
            using (var pc = new Pc())
            {
                // Two URLs have no scheme and one is ftp, so all three are refused, and the proxy
                // is never set.
                var output = pc.Run("apiurl=api.example", "coreurl=core.example", "proxysettingurl=ftp://proxy.example");
                Assert.Contains("api.example is not a valid url for the API, the default URL will be used", output);
                Assert.Contains("core.example is not a valid url for the Core API, the default URL will be used", output);
                Assert.Contains("ProxySettingURL is invalid ftp://proxy.example", output);
                Assert.DoesNotContain("Setting Proxy", output);
            }
        }

        [Fact]
        public void UninstallUnderTamperProtectionRemovesNothing()
        {
            using (var pc = new Pc())
            {
                // Stored as an int, which is the tamper-protection flag the uninstall checks.
                pc.SetValue(@"HKLM\SOFTWARE\EvroRia", "PreventStop", "1", "int");
                Directory.CreateDirectory(pc.OnDisk(@"C:\Program Files\EvroRia\"));
                File.WriteAllText(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaService.exe"), "agent");
                pc.Start("cmd", "/C", "sc.exe", "create", "EvroRiaService", "binPath=", @"C:\Program Files\EvroRia\EvroRiaService.exe", "start=", "auto");

                Assert.Contains("Tamper Protection must be disabled before uninstalling", pc.Run("uninstall"));
                Assert.True(File.Exists(pc.OnDisk(@"C:\Program Files\EvroRia\EvroRiaService.exe")));
                Assert.Contains("EvroRiaService", pc.Services);
                Assert.Equal("1", pc.GetValue(@"HKLM\SOFTWARE\EvroRia", "PreventStop"));
            }
        }
    }
}
