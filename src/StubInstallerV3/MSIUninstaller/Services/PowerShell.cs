/*
 * Runs external commands, mostly powershell.exe, and returns their standard output as text.
 * ExecuteCommand launches the process and gathers the output. The other helpers escape a path or
 * name with EscapeArgument, backtick-escape braces as well, and build a Test-Path, del,
 * remove-itemproperty or dir command line around it. Every result is plain text, so callers judge
 * success by inspecting that text.
 */
using System;
using System.Diagnostics;

namespace StubInstallerV3.MSIUninstaller.Services
{
    public static class PowerShell
    {
        public static string ExecuteCommand(string commandPath, string commandArguments)
        {
            // Captured by the output handler, which appends each line as it arrives.
            string text = string.Empty;
            try
            {
                Log.Info(">> Executing: " + commandPath + " " + commandArguments);
                using Process process = new()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = commandPath,
                        Arguments = commandArguments,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                // The last callback carries null Data at the end of the stream, which appends only
                // a line break.
                process.OutputDataReceived += delegate (object s, DataReceivedEventArgs e)
                {
                    Log.Info(e.Data);
                    text = text + e.Data + Environment.NewLine;
                };
                process.Start();
                process.BeginOutputReadLine();
                // Standard error is drained synchronously while standard output is read
                // asynchronously, so neither pipe fills up and blocks the child. Errors are logged
                // but not returned.
                string text2 = process.StandardError.ReadToEnd();
                if (!string.IsNullOrEmpty(text2))
                {
                    Log.Info(text2);
                }

                // The parameterless WaitForExit also waits for the asynchronous output handler to
                // finish, so text is complete when returned.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, and the caller gets whatever output was
                // gathered, often an empty string.
                Log.Exception(ex);
            }

            return text;
        }

        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Backticks are doubled first so the escape characters added by the later replacements
            // are not doubled again. A double quote also gains a backslash so it survives
            // command-line parsing before PowerShell sees it.
            return value.Replace("`", "``").Replace("\"", "`\\\"").Replace("$", "`$").Replace(";", "`;").Replace("&", "`&").Replace("|", "`|");
        }

        //Check if a path exists within Powershell.
        public static bool TestPath(string path)
        {
            path = EscapeArgument(path);
            path = path.Replace("{", "`{").Replace("}", "`}");
            string text = ExecuteCommand("powershell.exe", "Test-Path -path \\\"" + path + "\\\"") ?? "";
            // Returns true if the output contains "true", or if it never contains "false". Empty
            // output, as after a launch failure, therefore counts as true.
            return text.ToLower().IndexOf("true") >= 0 || text.ToLower().IndexOf("false") < 0;
        }

        public static string DelKey(string key)
        {
            key = EscapeArgument(key);
            key = key.Replace("{", "`{").Replace("}", "`}");
            return ExecuteCommand("powershell.exe", "del \"" + key + "\" -recurse -ErrorAction SilentlyContinue") ?? "";
        }

        public static string RemItemProp(string key, string name)
        {
            key = EscapeArgument(key);
            name = EscapeArgument(name);
            key = key.Replace("{", "`{").Replace("}", "`}");
            return ExecuteCommand("powershell.exe", " remove-itemproperty -path \"" + key + "\" -name " + name + " -ErrorAction SilentlyContinue") ?? "";
        }

        public static string DirRecurse(string RegistryRoot)
        {
            RegistryRoot = EscapeArgument(RegistryRoot);
            RegistryRoot = RegistryRoot.Replace("{", "`{").Replace("}", "`}");
            // Line breaks are removed and the result trimmed, so a listing comes back as one line
            // and no output comes back as an empty string.
            return ExecuteCommand("powershell.exe", "dir " + RegistryRoot + " -recurse")?.Replace(Environment.NewLine, "").Trim();
        }
    }
}
