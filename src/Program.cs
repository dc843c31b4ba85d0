/*
 * Starts the agent: it stores the subdomain for the current user and gives the network manager a
 * controller that writes status lines to the console. It then runs the hardware request loop for
 * the location until a line is read from standard input.
 */
using System;
using Microsoft.Win32;
using IxleLix.Objects;

namespace IxleLix
{
    public class Program
    {
        /// <summary>
        /// Starts the agent for a subdomain and a location, and stops it when Enter is pressed or
        /// standard input ends.
        /// </summary>
        public static void Main(string[] args)
        {
            // Any arguments after the second are ignored.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: IxleLix.exe <subDomain> <locationName>");
                return;
            }
            string subDomain = args[0];
            string locationName = args[1];
            // This runs on every start and replaces any earlier subDomain value under
            // HKEY_CURRENT_USER, because CreateSubKey opens the key when it already exists.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Pellenix\userdata").SetValue("subDomain", subDomain);
            NetworkManager networkManager = Logger.NetMgr;
            networkManager.StatusContentController = new StatusContentController();
            Logger.info("Program.Main starting agent for location: " + locationName);
            HardwareRequestManager hardwareRequestManager = new HardwareRequestManager(networkManager, locationName, subDomain);
            hardwareRequestManager.StartInfiniteLoop();
            Console.ReadLine();
            hardwareRequestManager.StopInfiniteLoop();
            Logger.info("Program.Main agent stopped");
        }
    }
}
