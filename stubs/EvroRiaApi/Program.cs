// Stand-in for the EvroRia cloud (API, proxy, update repository and portal), not the real service:
// answers on 127.0.0.1 what the stub installer asks, from its data file (Cloud) and the repository
// folder shipped beside it. Usage: mono EvroRiaApi.exe PORT [DATAFILE]
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EvroRiaApi
{
    public static class Program
    {
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        private static Cloud cloud;
        private static string baseUrl;

        public static void Main(string[] args)
        {
            cloud = Cloud.Load(args.Length > 1 ? args[1] : Path.Combine(Here, "cloud.txt"));
            baseUrl = $"http://127.0.0.1:{args[0]}/";
            // a plain HTTP/1.1 listener, not HttpListener: as a web proxy it is asked for other hosts
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("EvroRia cloud stand-in on " + baseUrl);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var requestLine = reader.ReadLine()?.Split(' ');
                    if (requestLine == null || requestLine.Length < 2)
                        continue;
                    var headers = new NameValueCollection();
                    for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                    // a request through a proxy names the whole URL
                    var url = new Uri(requestLine[1].StartsWith("http") ? requestLine[1] : baseUrl.TrimEnd('/') + requestLine[1]);
                    int status;
                    byte[] body;
                    try
                    {
                        status = Answer(requestLine[0], url, headers, out body);
                    }
                    catch (Exception ex)
                    {
                        status = 500;
                        body = Encoding.UTF8.GetBytes(ex.Message);
                    }
                    Console.WriteLine($"{requestLine[0]} {requestLine[1]} -> {status}");
                    var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }

        private static string Query(Uri url, string name)
        {
            return url.Query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2 && p[0] == name).Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();
        }

        // the installer joins URLs ending in / with paths starting with one: take the doubled slash
        private static int Answer(string method, Uri url, NameValueCollection headers, out byte[] body)
        {
            var path = url.AbsolutePath.Trim('/').ToLowerInvariant();
            var post = method == "POST";
            string text = null;
            body = new byte[0];
            if (path == "api/echo")
                text = "";
            else if (path == "api/deployment")
            {
                var known = cloud.Group(headers["InstallKey"] ?? "") != null
                    || cloud.Organizations.Any(o => o.ApiKey == headers["Uniqueidentifier"]);
                text = known ? "\"" + baseUrl + "\"" : "";
            }
            else if (path == "getgroupkey.ashx" && Query(url, "version") == null)
            {
                var group = cloud.Group(headers["InstallKey"] ?? "");
                text = group == null ? "" : "URL:" + group.Version;
            }
            else if (path == "getgroupkey.ashx")
            {
                var organization = cloud.Organization(headers["OrganizationName"] ?? "");
                var groupName = headers["GroupName"];
                if (organization == null || organization.ApiKey != headers["Authorization"] || string.IsNullOrEmpty(groupName))
                    text = "";
                else
                {
                    var group = cloud.GroupOf(organization, groupName);
                    text = $"URL:{group.Version}\r\nInstallKey:{group.InstallKey}";
                }
            }
            else if (path == "api/clientprovision" && post)
            {
                if (!cloud.PartnerKeys.Contains(headers["AuthKey"] ?? ""))
                    return 401;
                var companyName = headers["CompanyName"];
                var organization = cloud.Organization(companyName) ?? cloud.AddOrganization(companyName);
                var group = cloud.GroupOf(organization, headers["GroupName"]);
                text = $"\"InstallKey:{group.InstallKey}\\r\\nURL:{group.Version}\"";
            }
            else if (path == "api/deployment/getproxysetting")
            {
                var proxySetting = cloud.OrganizationOfKey(headers["InstallKey"] ?? "")?.ProxySetting;
                text = string.IsNullOrEmpty(proxySetting) ? "null" : proxySetting;
            }
            else if (path.StartsWith("repository/") && !post)
            {
                var file = Find(Path.Combine(Here, "repository"), path.Split('/').Skip(1).ToArray());
                if (file == null)
                    return 404;
                body = File.ReadAllBytes(file);
                return 200;
            }
            else if (path == "removecomputer.ashx" && post)
            {
                var computerId = Query(url, "computerid") ?? "";
                if (!cloud.Computers.TryGetValue(computerId, out var authKey) || authKey != headers["authKey"])
                    return 401;
                cloud.Computers.Remove(computerId);
                text = "";
            }
            if (text == null)
                return 404;
            body = Encoding.UTF8.GetBytes(text);
            return 200;
        }

        // repository names are matched without regard to case
        private static string Find(string folder, string[] names)
        {
            foreach (var name in names)
            {
                var entry = Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) : null;
                if (entry == null)
                    return null;
                folder = entry;
            }
            return File.Exists(folder) ? folder : null;
        }
    }
}
