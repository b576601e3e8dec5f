// Stand-in for powershell.exe, not PowerShell: the commands the uninstaller's PowerShell class builds,
// on registry drives (HKLM:\, HKCR:\, HKCU:\, HKU:\) and files: Test-Path -path P, del P -recurse,
// remove-itemproperty -path P -name N and dir P -recurse. It undoes PowerShell's backtick escapes.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Windows
{
    /// <summary>
    /// Parses the joined arguments into words, takes the first word as the command, and sorts the
    /// rest into "-" options and positional words. It opens a registry key when the path starts
    /// with one of the four drive names. It touches files only when the path names no such drive.
    /// </summary>
    public static class PowerShell
    {
        public static int Run(string[] args)
        {
            // powershell.exe joins its arguments into the command
            var words = Words(string.Join(" ", args));
            var positional = new List<string>();
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < words.Count; i++)
            {
                if (!words[i].StartsWith("-"))
                    positional.Add(words[i]);
                else if (words[i].Equals("-recurse", StringComparison.OrdinalIgnoreCase))
                    options[words[i]] = "";
                else
                    options[words[i]] = i + 1 < words.Count ? words[++i] : "";
            }
            var path = options.TryGetValue("-path", out var p) ? p : positional.FirstOrDefault() ?? "";
            var key = OpenKey(path, out var hive, out var subKey);
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case "test-path":
                    Console.WriteLine(key != null || (hive == null && (File.Exists(path) || Directory.Exists(path))) ? "True" : "False");
                    return 0;
                case "del":
                case "remove-item":
                    key?.Close();
                    // A registry key is deleted with all its subkeys even without -recurse, unlike
                    // PowerShell, which asks for confirmation when the key has children.
                    if (key != null)
                        hive.DeleteSubKeyTree(subKey, false);
                    else if (hive == null && File.Exists(path))
                        File.Delete(path);
                    else if (hive == null && Directory.Exists(path))
                        Directory.Delete(path, options.ContainsKey("-recurse"));
                    return 0;
                case "remove-itemproperty":
                    key?.DeleteValue(options.TryGetValue("-name", out var name) ? name : positional.ElementAtOrDefault(1) ?? "", false);
                    key?.Flush();
                    return 0;
                case "dir":
                case "get-childitem":
                    if (key != null)
                        List(key, options.ContainsKey("-recurse"));
                    return 0;
            }
            Console.Error.WriteLine("powershell: unsupported command " + string.Join(" ", args));
            return 1;
        }

        // PowerShell's words: double quotes group, a backtick takes the next character as it is
        private static List<string> Words(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '`' && i + 1 < line.Length)
                    word.Append(line[++i]);
                else if (line[i] == '"')
                    quoted = !quoted;
                else if (!quoted && char.IsWhiteSpace(line[i]))
                {
                    if (inWord)
                        words.Add(word.ToString());
                    word.Clear();
                    inWord = false;
                    continue;
                }
                else
                    word.Append(line[i]);
                inWord = true;
            }
            if (inWord)
                words.Add(word.ToString());
            return words;
        }

        private static RegistryKey OpenKey(string path, out RegistryKey hive, out string subKey)
        {
            var drive = path.Split(new[] { ":\\" }, 2, StringSplitOptions.None);
            hive = drive.Length < 2 ? null : drive[0].ToUpperInvariant() switch
            {
                "HKLM" => Registry.LocalMachine,
                "HKCR" => Registry.ClassesRoot,
                "HKCU" => Registry.CurrentUser,
                "HKU" => Registry.Users,
                _ => null,
            };
            subKey = hive == null ? null : drive[1].TrimEnd('\\');
            return hive?.OpenSubKey(subKey, true);
        }

        // every key below, one a line, named as PowerShell names registry keys
        private static void List(RegistryKey key, bool recurse)
        {
            foreach (var name in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(name))
                {
                    Console.WriteLine(subKey.Name);
                    if (recurse)
                        List(subKey, true);
                }
            }
        }
    }
}
