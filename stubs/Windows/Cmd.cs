// Stand-in for cmd.exe /C and the Windows commands the program runs through it: sc.exe, net,
// RUNDLL32 (INF driver install), taskkill, takeown and icacls. It works on ServiceTable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows
{
    /// <summary>
    /// Runs cmd /C command lines by splitting the arguments at each separate "&amp;&amp;" word and
    /// running each part in turn, stopping at the first nonzero exit code, which Run returns. The
    /// sc, net and rundll32 parts read and rewrite the service list in ServiceTable. The taskkill,
    /// takeown and icacls parts report success without doing anything.
    /// </summary>
    public static class Cmd
    {
        public static int Run(string[] args)
        {
            if (args.Length == 0 || !args[0].Equals("/C", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("cmd: only /C COMMAND is supported");
                return 1;
            }
            var result = 0;
            var command = new List<string>();
            foreach (var arg in args.Skip(1).Concat(new[] { "&&" }))
            {
                if (arg != "&&")
                {
                    command.Add(arg);
                    continue;
                }
                if (command.Count > 0 && (result = Execute(command)) != 0)
                    return result;
                command.Clear();
            }
            return result;
        }

        private static int Execute(List<string> command)
        {
            var program = command[0].Substring(command[0].LastIndexOf('\\') + 1).ToLowerInvariant().Replace(".exe", "");
            var args = command.Skip(1).ToList();
            switch (program)
            {
                case "sc": return Sc(args);
                case "net": return NetStop(args);
                case "rundll32": return InstallInf(args);
                case "taskkill":
                case "takeown":
                case "icacls":
                    return 0;
            }
            Console.WriteLine($"'{command[0]}' is not recognized as an internal or external command, operable program or batch file.");
            return 1;
        }

        // sc.exe create NAME binPath= PATH start= TYPE | sc.exe failure NAME ... | sc.exe delete NAME
        private static int Sc(List<string> args)
        {
            var services = ServiceTable.Read();
            var service = args.Count > 1 ? ServiceTable.Find(services, args[1]) : null;
            var verb = args.FirstOrDefault()?.ToLowerInvariant();
            if (verb == "create" && args.Count > 1)
            {
                if (service != null)
                {
                    Console.WriteLine("[SC] CreateService FAILED 1073:\n\nThe specified service already exists.");
                    return 1073;
                }
                string Option(string name) => args.SkipWhile(a => !a.Equals(name, StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
                services.Add(new Service { Name = args[1], Type = Service.OwnProcess, Start = Option("start=") ?? "demand", Status = "Stopped", BinPath = Option("binPath=") ?? "" });
                ServiceTable.Write(services);
                Console.WriteLine("[SC] CreateService SUCCESS");
                return 0;
            }
            if ((verb == "failure" || verb == "delete") && args.Count > 1)
            {
                if (service == null)
                {
                    Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.");
                    return 1060;
                }
                if (verb == "failure")
                {
                    // Nothing is stored for the failure verb, unlike sc.exe, which records the
                    // recovery actions in the service's configuration.
                    Console.WriteLine("[SC] ChangeServiceConfig2 SUCCESS");
                    return 0;
                }
                services.Remove(service);
                ServiceTable.Write(services);
                Console.WriteLine("[SC] DeleteService SUCCESS");
                return 0;
            }
            Console.WriteLine("sc: unsupported command " + string.Join(" ", args));
            return 1;
        }

        // net stop NAME
        private static int NetStop(List<string> args)
        {
            if (args.Count < 2 || !args[0].Equals("stop", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("net: only net stop NAME is supported");
                return 1;
            }
            var services = ServiceTable.Read();
            var service = ServiceTable.Find(services, args[1]);
            if (service == null)
            {
                Console.WriteLine("The service name is invalid.");
                return 2;
            }
            if (service.Status != "Running")
            {
                Console.WriteLine($"The {service.Name} service is not started.");
                return 2;
            }
            service.Status = "Stopped";
            ServiceTable.Write(services);
            Console.WriteLine($"The {service.Name} service was stopped successfully.");
            return 0;
        }

        // RUNDLL32.EXE SETUPAPI.DLL,InstallHinfSection DefaultInstall 128 INF: registers the kernel
        // driver service that the INF file is named after
        private static int InstallInf(List<string> args)
        {
            // The INF file's contents are never read, unlike SETUPAPI, which carries out the
            // directives of the file's DefaultInstall section.
            var inf = string.Join(" ", args.SkipWhile(a => a != "128").Skip(1));
            if (!File.Exists(inf))
                return 2;
            var name = Path.GetFileNameWithoutExtension(inf.Substring(inf.LastIndexOf('\\') + 1));
            var services = ServiceTable.Read();
            if (ServiceTable.Find(services, name) == null)
            {
                services.Add(new Service { Name = name, Type = Service.KernelDriver, Start = "demand", Status = "Stopped", BinPath = inf });
                ServiceTable.Write(services);
            }
            return 0;
        }
    }
}
