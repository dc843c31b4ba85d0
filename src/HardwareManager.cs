/*
 * Gives the program one shared entry point for hardware queries. Printer lists come from
 * PrinterManager, and WIA scanners are reduced to name/id pairs. A scanner's supported resolutions
 * are found by its id, and the machine UUID is read through WMI. The DPI lookup always passes
 * forceRefresh false.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace IxleLix {
    public class HardwareManager {

        private static HardwareManager instance;
        public static HardwareManager Instance {
            get {
                // The instance is created on first access rather than when the type loads.
                if (instance == null) {
                    instance = new HardwareManager();
                }
                return instance;
            }
        }

        private HardwareManager() {
        }

        public List<Printer> GetAllPrinterDevices(bool forceRefresh = false) {
            return PrinterManager.RefreshPrinterList(forceRefresh);
        }

        public List<Tuple<string, string>> GetAllWiaDevices(bool forceRefresh = false) {
            List<Tuple<string, string>> returnValue = new List<Tuple<string, string>>();
            foreach (WiaScanner scanner in WiaScannerManager.GetAllScanners(forceRefresh)) {
                // The tuple order is (Name, Id), so Item2 is the id that
                // GetSupportedDpiForFlatbedScanner matches on.
                returnValue.Add(new Tuple<string, string>(scanner.Name, scanner.Id));
            }
            return returnValue;
        }

        public List<int> GetSupportedDpiForFlatbedScanner(string localId) {
            List<WiaScanner> scanners = WiaScannerManager.GetAllScanners(false);
            foreach (WiaScanner scanner in scanners) {
                if (scanner.Id == localId) {
                    return scanner.SupportedResolutions;
                }
            }
            // Returns null rather than an empty list when no scanner id matches, so callers must
            // check for it.
            return null;
        }

        public static string getMachineUUID() {
            string uuid = null;
            try {
                String hostname = "localhost";
                ManagementScope scope = new ManagementScope(string.Format("\\\\{0}\\root\\CIMV2", hostname), null);
                scope.Connect();
                ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                // When several rows come back, the last UUID wins. The method returns null when
                // there are none or the query throws.
                foreach (ManagementObject obj in searcher.Get()) {
                    uuid = (obj["UUID"] as string);
                }
            }catch(Exception e) {
                Logger.error("HardwareManager.getMachineUUID issue getting machine UUID from WMWI" + e.Message);
            }
            return uuid;
        }

    }
}
