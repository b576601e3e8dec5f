// Stand-in for the EvroRia cloud's data: organizations with their API keys, proxy settings and
// groups (install key, agent version), partners' provisioning keys and the portal's computers,
// read from a plain data file at start and kept in memory as they change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvroRiaApi
{
    public class Group
    {
        public string Name, InstallKey, Version;
    }

    public class Organization
    {
        public string Name, ApiKey, ProxySetting;
        public List<Group> Groups = new List<Group>();
    }

    public class Cloud
    {
        public string Version = "";
        public List<string> PartnerKeys = new List<string>();
        public List<Organization> Organizations = new List<Organization>();
        public Dictionary<string, string> Computers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Cloud Load(string file)
        {
            var cloud = new Cloud();
            foreach (var f in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')))
            {
                switch (f[0])
                {
                    case "version": cloud.Version = f[1]; break;
                    case "partner": cloud.PartnerKeys.Add(f[1]); break;
                    case "organization": cloud.Organizations.Add(new Organization { Name = f[1], ApiKey = f[2], ProxySetting = f.ElementAtOrDefault(3) ?? "" }); break;
                    case "group": cloud.Organization(f[1]).Groups.Add(new Group { Name = f[2], InstallKey = f[3], Version = f[4] }); break;
                    case "computer": cloud.Computers[f[1]] = f[2]; break;
                }
            }
            return cloud;
        }

        public Organization Organization(string name)
        {
            return Organizations.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public Organization OrganizationOfKey(string installKey)
        {
            return Organizations.FirstOrDefault(o => o.Groups.Any(g => g.InstallKey == installKey));
        }

        public Group Group(string installKey)
        {
            return OrganizationOfKey(installKey)?.Groups.First(g => g.InstallKey == installKey);
        }

        public Organization AddOrganization(string name)
        {
            var organization = new Organization { Name = name, ApiKey = Guid.NewGuid().ToString(), ProxySetting = "" };
            Organizations.Add(organization);
            return organization;
        }

        public Group GroupOf(Organization organization, string name)
        {
            var group = organization.Groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                group = new Group { Name = name, InstallKey = Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant(), Version = Version };
                organization.Groups.Add(group);
            }
            return group;
        }
    }
}
