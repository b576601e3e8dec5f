// Stand-in for what Windows gives a .NET Framework program and Mono on Linux does not: machine-level
// environment variables (read from the registry, as Windows does) and whether Windows is 64-bit, the
// service manager (answered from ServiceTable), and Windows' splitting of a started process's command line.
using HarmonyLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace Windows
{
    /// <summary>
    /// Apply sets PROCESSOR_ARCHITECTURE to AMD64 in the registry environment key when it is
    /// absent, creates two folders under the system directory, and installs Harmony prefixes. It
    /// must run before the patched members are used. Prefixes that return false replace the
    /// original method. Machine-level variables, the 64-bit answer and Mono's Unix service
    /// controller are then answered from the registry and ServiceTable. Process.Start's arguments
    /// are re-quoted before the original method runs.
    /// </summary>
    public static class WindowsPatches
    {
        private const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        public static void Apply()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(EnvironmentKey))
            {
                if (key.GetValue("PROCESSOR_ARCHITECTURE") == null)
                    key.SetValue("PROCESSOR_ARCHITECTURE", "AMD64");
            }
            Directory.CreateDirectory(Environment.SystemDirectory + @"\Drivers\etc");
            Directory.CreateDirectory(Environment.SystemDirectory + @"\DriverStore\FileRepository");

            var harmony = new Harmony("stubs.windows");
            void Prefix(Type type, string method, string patch, params Type[] parameters) =>
                harmony.Patch(AccessTools.Method(type, method, parameters.Length > 0 ? parameters : null), new HarmonyMethod(typeof(WindowsPatches), patch));

            Prefix(typeof(Environment), nameof(Environment.GetEnvironmentVariable), nameof(MachineVariable), typeof(string), typeof(EnvironmentVariableTarget));
            Prefix(typeof(Environment), "get_" + nameof(Environment.Is64BitOperatingSystem), nameof(Is64BitOperatingSystem));
            Prefix(typeof(Process), nameof(Process.Start), nameof(WindowsCommandLine), Type.EmptyTypes);
            var unix = typeof(ServiceController).Assembly.GetType("System.ServiceProcess.UnixServiceController");
            Prefix(unix, "get_ServiceName", nameof(ServiceName));
            Prefix(unix, "get_Status", nameof(Status));
            Prefix(unix, "GetServices", nameof(GetServices));
            Prefix(unix, "GetDevices", nameof(GetDevices));
            Prefix(unix, "Start", nameof(Start));
            Prefix(unix, "Stop", nameof(Stop));
            Prefix(typeof(ServiceController), nameof(ServiceController.WaitForStatus), nameof(WaitForStatus), typeof(ServiceControllerStatus), typeof(TimeSpan));
        }

        private static bool MachineVariable(string __0, EnvironmentVariableTarget __1, ref string __result)
        {
            if (__1 != EnvironmentVariableTarget.Machine)
                return true;
            using (var key = Registry.LocalMachine.OpenSubKey(EnvironmentKey))
                __result = key?.GetValue(__0) as string;
            return false;
        }

        // a 64-bit program runs on a 32-bit Windows only where the machine says x86
        private static bool Is64BitOperatingSystem(ref bool __result)
        {
            __result = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine) != "x86";
            return false;
        }

        // Windows hands the child the command line as written and the child splits it by Windows'
        // rules; Mono splits it by shell rules, so split it here and quote each part for Mono
        private static void WindowsCommandLine(Process __instance)
        {
            __instance.StartInfo.Arguments = string.Join(" ", SplitCommandLine(__instance.StartInfo.Arguments ?? "").Select(a => "'" + a.Replace("'", @"'\''") + "'"));
        }

        public static List<string> SplitCommandLine(string line)
        {
            var args = new List<string>();
            var arg = new StringBuilder();
            bool quoted = false, inArg = false;
            for (var i = 0; i < line.Length; i++)
            {
                var slashes = 0;
                for (; i < line.Length && line[i] == '\\'; i++)
                    slashes++;
                if (i < line.Length && line[i] == '"')
                {
                    arg.Append('\\', slashes / 2);
                    if (slashes % 2 == 1)
                        arg.Append('"');
                    else
                        quoted = !quoted;
                    inArg = true;
                    continue;
                }
                arg.Append('\\', slashes);
                inArg |= slashes > 0;
                if (i == line.Length)
                    break;
                if (!quoted && char.IsWhiteSpace(line[i]))
                {
                    if (inArg)
                        args.Add(arg.ToString());
                    arg.Clear();
                    inArg = false;
                }
                else
                {
                    arg.Append(line[i]);
                    inArg = true;
                }
            }
            if (inArg)
                args.Add(arg.ToString());
            return args;
        }

        private static string NameOf(object impl)
        {
            var controller = Traverse.Create(impl).Property("ServiceController").GetValue<ServiceController>();
            return Traverse.Create(controller).Field("_name").GetValue<string>();
        }

        private static bool ServiceName(object __instance, ref string __result)
        {
            __result = ServiceTable.Get(NameOf(__instance)).Name;
            return false;
        }

        private static bool Status(object __instance, ref ServiceControllerStatus __result)
        {
            __result = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ServiceTable.Get(NameOf(__instance)).Status);
            return false;
        }

        private static bool GetServices(ref ServiceController[] __result)
        {
            __result = ServiceTable.Read().Where(s => s.Type == Service.OwnProcess).Select(s => new ServiceController(s.Name)).ToArray();
            return false;
        }

        private static bool GetDevices(ref ServiceController[] __result)
        {
            __result = ServiceTable.Read().Where(s => s.Type == Service.KernelDriver).Select(s => new ServiceController(s.Name)).ToArray();
            return false;
        }

        private static bool Start(object __instance)
        {
            // The status becomes Running at once and no program is launched, unlike Windows, which
            // starts the service's binary and passes through StartPending first.
            ServiceTable.SetStatus(NameOf(__instance), "Running");
            return false;
        }

        private static bool Stop(object __instance)
        {
            ServiceTable.SetStatus(NameOf(__instance), "Stopped");
            return false;
        }

        // returns at once when the status holds, else times out at once: nothing here changes by itself
        private static bool WaitForStatus(ServiceController __instance, ServiceControllerStatus __0)
        {
            if (__instance.Status != __0)
                throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
            return false;
        }
    }
}
