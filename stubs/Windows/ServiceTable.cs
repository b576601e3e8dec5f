// Stand-in for the Windows service manager's database: one line a service in services.tsv in the
// working folder, re-read by every process (sc.exe runs in another process than the program).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows
{
    public class Service
    {
        public string Name, Type, Start, Status, BinPath;

        public const string OwnProcess = "own", KernelDriver = "kernel";
    }

    public static class ServiceTable
    {
        public const string FileName = "services.tsv";

        public static List<Service> Read()
        {
            if (!File.Exists(FileName))
                return new List<Service>();
            return File.ReadAllLines(FileName).Select(line => line.Split('\t'))
                .Select(f => new Service { Name = f[0], Type = f[1], Start = f[2], Status = f[3], BinPath = f[4] }).ToList();
        }

        public static void Write(List<Service> services)
        {
            File.WriteAllLines(FileName, services.Select(s => string.Join("\t", s.Name, s.Type, s.Start, s.Status, s.BinPath)));
        }

        public static Service Find(List<Service> services, string name)
        {
            return services.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static Service Get(string name)
        {
            return Find(Read(), name) ?? throw new InvalidOperationException($"Service {name} was not found on computer '.'.");
        }

        public static void SetStatus(string name, string status)
        {
            var services = Read();
            (Find(services, name) ?? throw new InvalidOperationException($"Cannot open {name} service on computer '.'.")).Status = status;
            Write(services);
        }
    }
}
