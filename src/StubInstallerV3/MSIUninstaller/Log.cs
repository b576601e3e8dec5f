/*
 * Writes timestamped messages to the console and ignores any error while doing so; exceptions are
 * logged as their message followed by the stack trace.
 */
using System;

namespace StubInstallerV3.MSIUninstaller
{
    public class Log
    {
        public static void Info(string msg)
        {
            try
            {
                msg = DateTime.Now.ToLongTimeString() + ": " + msg + " " + Environment.NewLine;
                Console.WriteLine(msg);
            }
            catch
            {
            }
        }

        public static void Exception(Exception ex)
        {
            Log.Info("Exception: " + ex.Message + Environment.NewLine + ex.StackTrace);
        }
    }
}
