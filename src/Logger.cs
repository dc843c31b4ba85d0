/*
 * Appends timestamped log lines to a per-day, per-process text file in the temp folder, and lazily
 * builds a shared NetworkManager from a registry value. Every level method goes through log, which
 * formats the line and passes it to stringToFile under a static lock, and write failures never
 * reach the caller.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;


namespace IxleLix
{
    public class Logger
    {
        private int currentLoggingLevelInt()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Pellenix\\userdata");

            Object value = key.GetValue("subDomain");
            return 0;
        }


        /// <summary>
        /// Values rise with severity; OFF and ALL use int.MaxValue and int.MinValue so they sit
        /// above and below every other level.
        /// </summary>
        public const int OFF_INT = 2147483647;
        public const int FATAL_INT = 50000;
        public const int ERROR_INT = 40000;
        public const int WARN_INT = 30000;
        public const int INFO_INT = 20000;
        public const int DEBUG_INT = 10000;
        public const int TRACE_INT = 5000;
        public const int ALL_INT = -2147483648;

        private static NetworkManager netMgr;

        public static NetworkManager NetMgr { 
            get {
                // Built only once a string subDomain value exists under the current user's key;
                // until then this returns null and tries again on the next access.
                if (netMgr == null)
                {
                    Object value = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Pellenix\userdata").GetValue("subDomain");
                    string subdomain = value as string;
                    if (subdomain != null)
                    {
                        netMgr = new NetworkManager(subdomain);
                    }
                }
                return netMgr;
            } 
        }


        private static object SpinLock = new object();

        public static void stringToFile(string file, string message)
        {
            // A locked or unwritable file drops the message silently instead of throwing.
            try
            {
                lock (SpinLock)
                {
                    // AppendText creates the file when it is missing and otherwise writes at its
                    // end.
                    using (StreamWriter sw = File.AppendText(file))
                    {
                        sw.WriteLine(message);
                        sw.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void error(string message)
        {
            log("ERROR", "ERROR", "PellenixForWindows", 0, message);
        }

        public static void warn(string message)
        {
            log("WARN", "WARN", "PellenixForWindows", 0, message);
        }

        public static void debug(string message)
        {
            log("DEBUG", "DEBUG", "PellenixForWindows", 0, message);
        }

        public static void info(string message)
        {
            log("INFO", "INFO", "PellenixForWindows", 0, message);
        }

        private static void log(string level, string error, string file, int line, string stack)
        {

            // For example, error("disk full") gives the local time in the culture's default format
            // followed by " ERROR:disk full".
            String message = DateTime.Now + " " + level + ":" + stack;
            // One file per day per process, in the temp folder. For example, process 4120 on a day
            // formatted 20240105 writes pellenix-winlog20240105-4120.txt.
            stringToFile(Path.GetTempPath() + "\\pellenix-winlog" + DateTime.Now.ToString("yyyyMMdd") + "-" + Process.GetCurrentProcess().Id + ".txt", message);
        }
    }
}
