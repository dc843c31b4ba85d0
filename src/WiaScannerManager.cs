using System;
using System.Collections.Generic;

namespace IxleLix
{
    public class WiaScannerManager
    {
        /// <summary>
        /// Private and static, so it is shared across the process and reachable only inside this
        /// class.
        /// </summary>
        static List<WiaScanner> AllScanners { get; set; }

        /// <summary>
        /// Returns the cached list unless it is null or a refresh is forced. A scanner
        /// that cannot be opened is logged and left out.
        /// </summary>
        public static List<WiaScanner> GetAllScanners(bool forceRefresh)
        {
            if (AllScanners != null && !forceRefresh)
                return AllScanners;
            AllScanners = new List<WiaScanner>();
            WIA.DeviceManager manager = new WIA.DeviceManager();
            foreach (WIA.DeviceInfo info in manager.DeviceInfos)
            {
                if (info.Type != WIA.WiaDeviceType.ScannerDeviceType)
                    continue;
                try
                {
                    object name = "Name";
                    object description = "Description";
                    AllScanners.Add(new WiaScanner(info.Properties.get_Item(ref name).get_Value() as string,
                        info.Properties.get_Item(ref description).get_Value() as string, info.DeviceID));
                }
                catch (Exception ex)
                {
                    Logger.error("WiaScannerManager.GetAllScanners " + ex.Message + " " + ex.StackTrace);
                }
            }
            return AllScanners;
        }
    }
}
