// Stand-in for the Windows PC, not Windows itself: runs a .NET Framework program's Main under Mono
// with the parts of Windows that Mono lacks on Linux patched in (WindowsPatches), and answers the
// commands such a program starts through cmd (Cmd) and powershell.exe (PowerShell), and msi.dll and
// advapi32.dll (msi.c, advapi32.c) answer for Windows Installer and the registry API. The working
// folder stands for the PC's disk.
using System;
using System.IO;
using System.Linq;

namespace Windows
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono Windows.exe PROGRAM.exe ARGS...  |  cmd /C COMMAND  |  powershell.exe COMMAND");
                return 2;
            }
            if (args[0] == "cmd")
                return Cmd.Run(args.Skip(1).ToArray());
            if (args[0] == "powershell.exe")
                return PowerShell.Run(args.Skip(1).ToArray());

            // .NET Framework names a program's domain after its file name
            var domain = AppDomain.CreateDomain(Path.GetFileName(args[0]));
            domain.DoCallBack(WindowsPatches.Apply);
            var exitCode = domain.ExecuteAssembly(Path.GetFullPath(args[0]), args.Skip(1).ToArray());
            // Mono saves the domain's registry changes when their keys are finalized
            AppDomain.Unload(domain);
            return exitCode;
        }
    }
}
