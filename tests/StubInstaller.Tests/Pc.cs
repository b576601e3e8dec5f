/*
 * Gives each test a throwaway PC: a unique temp folder serving as disk, registry and home. Run and
 * RunAs copy StubInstaller.exe into the folder and start it through mono Windows.exe. Start sets
 * the environment so that Mono's registry and HKCU live inside the folder, and returns stdout
 * followed by stderr. InProgramDomain runs code inside this process under the same setup. The
 * registry helpers read and write the values.xml files Mono keeps a key in. Dispose deletes the
 * whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace StubInstaller.Tests
{
    // A fresh Windows PC on the stand-in: its own working folder (the PC's disk), machine registry
    // and HKCU, with the program started through the Windows stand-in as users start it.
    public sealed class Pc : IDisposable
    {
        /// <summary>
        /// CodeBase is a file URI, and LocalPath turns it into a path. Pc.Bin is the folder the
        /// other binaries and the repository folder are taken from.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Pc).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// "pc-" plus 32 hex digits, so every Pc gets a folder of its own.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pc-" + Guid.NewGuid().ToString("N"));

        public Pc()
        {
            Directory.CreateDirectory(Folder);
        }

        public string OnDisk(string name) => Path.Combine(Folder, name);

        public string Run(params string[] args) => RunAs("StubInstaller.exe", args);

        public string RunAs(string fileName, params string[] args)
        {
            // Overwrite is on so the same name can be run again on one PC, as the second-run test
            // does.
            File.Copy(Path.Combine(Bin, "StubInstaller.exe"), OnDisk(fileName), true);
            return Start("mono", new[] { Path.Combine(Bin, "Windows.exe"), OnDisk(fileName) }.Concat(args).ToArray());
        }

        public string Start(string program, params string[] args)
        {
            // Each argument is single-quoted shell-style, with an embedded quote written as '\'';
            // a'b becomes 'a'\''b'.
            var info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "'" + a.Replace("'", @"'\''") + "'")))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Bin goes first so that programs shipped there are found before any of the system's.
            info.EnvironmentVariables["PATH"] = Bin + ":" + Environment.GetEnvironmentVariable("PATH");
            // MONO_REGISTRY_PATH and HOME move the machine and current-user hives into the folder;
            // KeyFile follows the same layout.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = OnDisk("registry");
            info.EnvironmentVariables["HOME"] = OnDisk("home");
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
            using (var process = Process.Start(info))
            {
                // Both streams are read asynchronously before waiting, so a full pipe on one
                // cannot stall the child while the other is awaited.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // A run taking more than 120000 ms, two minutes, is killed, and whatever it wrote
                // so far is still returned.
                if (!process.WaitForExit(120000))
                    process.Kill();
                // Stdout comes first and stderr after it, so the two do not interleave in the
                // order written.
                return output.Result + error.Result;
            }
        }

        // runs the program's code in a domain of this process, as the Windows stand-in runs the program:
        // in the PC's folder, on its registry, with the stand-in's patches; returns what it wrote
        public string InProgramDomain(CrossAppDomainDelegate code)
        {
            // The environment and current folder are process-wide, so they are saved here and
            // restored in finally, even when the code throws.
            var saved = new[] { "PATH", "MONO_REGISTRY_PATH", "HOME" }.ToDictionary(n => n, Environment.GetEnvironmentVariable);
            var directory = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + saved["PATH"]);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", OnDisk("registry"));
            Environment.SetEnvironmentVariable("HOME", OnDisk("home"));
            Environment.CurrentDirectory = Folder;
            // Named like the program and based in Bin, so the installer's assemblies resolve as
            // when it runs on its own.
            var domain = AppDomain.CreateDomain("StubInstaller.exe", null, new AppDomainSetup { ApplicationBase = Bin });
            try
            {
                // The order matters: patches first, then capture of Console.Out, then the code,
                // then its text is copied out. Only Console.Out is captured, not Console.Error.
                domain.DoCallBack(Windows.WindowsPatches.Apply);
                domain.DoCallBack(CaptureOutput);
                domain.DoCallBack(code);
                domain.DoCallBack(KeepOutput);
                // KeepOutput has stored a plain string under "output", which is what crosses back
                // from the domain.
                return (string)domain.GetData("output");
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.CurrentDirectory = directory;
                foreach (var variable in saved)
                    Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
        }

        private static void CaptureOutput()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // Kept in domain data so that KeepOutput, run in a later callback, can find the same
            // writer.
            AppDomain.CurrentDomain.SetData("writer", output);
        }

        private static void KeepOutput()
        {
            AppDomain.CurrentDomain.SetData("output", AppDomain.CurrentDomain.GetData("writer").ToString());
        }

        // a registry key as Mono keeps it: HKLM, HKCR and HKU under MONO_REGISTRY_PATH, HKCU under HOME
        private string KeyFile(string key)
        {
            // Example: HKLM\SOFTWARE\EvroRia gives
            // Folder/registry/LocalMachine/software/evroria/values.xml. Subkeys are lowercased,
            // and any hive not listed, HKCU included, maps to the home folder.
            var parts = key.Split('\\');
            var hive = parts[0] switch
            {
                "HKLM" => OnDisk(@"registry/LocalMachine"),
                "HKCR" => OnDisk(@"registry/ClassesRoot"),
                "HKU" => OnDisk(@"registry/Users"),
                _ => OnDisk(@"home/.mono/registry/CurrentUser"),
            };
            return Path.Combine(new[] { hive }.Concat(parts.Skip(1).Select(p => p.ToLowerInvariant())).Concat(new[] { "values.xml" }).ToArray());
        }

        public void SetValue(string key, string name, object data, string type = "string")
        {
            var file = KeyFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Any value with the same name is removed first, so a name is never stored twice.
            values.Elements().Where(v => (string)v.Attribute("name") == name).Remove();
            // The type defaults to "string"; the tamper-protection test passes "int".
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), data));
            values.Save(file);
        }

        public string GetValue(string key, string name)
        {
            var file = KeyFile(key);
            // Gives null when the key file or the value is missing, and otherwise the element's
            // text.
            return File.Exists(file) ? (string)XElement.Load(file).Elements().FirstOrDefault(v => (string)v.Attribute("name") == name) : null;
        }

        /// <summary>
        /// True whenever the key's folder exists, including a key that exists only as the parent of
        /// a subkey.
        /// </summary>
        public bool KeyExists(string key) => Directory.Exists(Path.GetDirectoryName(KeyFile(key)));

        /// <summary>
        /// The raw table text, or "" when no service was ever written.
        /// </summary>
        public string Services => File.Exists(OnDisk("services.tsv")) ? File.ReadAllText(OnDisk("services.tsv")) : "";

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
