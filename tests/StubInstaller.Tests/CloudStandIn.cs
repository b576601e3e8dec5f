using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StubInstaller.Tests
{
    // The EvroRia cloud stand-in on a free loopback port, with its shipped data, for a test class.
    public sealed class CloudStandIn : IDisposable
    {
        public const string ContosoApiKey = "7d3f1c52-8a0e-4b9b-9c1e-2f6a5d4e3b21";
        public const string ContosoWorkstations = "CONTOSOWORKSTATIONS00001";

        private readonly Process process;
        private readonly List<string> requests = new List<string>();
        public readonly string Url;

        public CloudStandIn()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = $"http://127.0.0.1:{port}/";
            process = Process.Start(new ProcessStartInfo("mono", $"'{Path.Combine(Pc.Bin, "EvroRiaApi.exe")}' {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            process.StandardOutput.ReadLine();
            Task.Run(() =>
            {
                for (var line = process.StandardOutput.ReadLine(); line != null; line = process.StandardOutput.ReadLine())
                    lock (requests) requests.Add(line);
            });
        }

        public string Requests
        {
            get { lock (requests) return string.Join("\n", requests); }
        }

        public static byte[] Repository(string name) => File.ReadAllBytes(Path.Combine(Pc.Bin, "repository", name));

        public string GroupKeyOf(string organization, string group)
        {
            using (var client = new WebClient())
            {
                client.Headers.Add("Authorization", ContosoApiKey);
                client.Headers.Add("OrganizationName", organization);
                client.Headers.Add("GroupName", group);
                return client.DownloadString(Url + "getgroupkey.ashx?version=1");
            }
        }

        public void Dispose()
        {
            // Kill alone returns before the process is gone, so WaitForExit is needed for the port
            // to be free when the fixture ends.
            process.Kill();
            process.WaitForExit();
        }
    }
}
