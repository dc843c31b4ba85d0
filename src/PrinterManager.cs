/*
 * Enumerates installed printers through the WMI Win32_Printer class and caches them as Printer
 * objects in a static list shared by all callers. Later calls return the cached list until a
 * refresh is forced. Each printer's offline flag is inverted into IsOnline, and its driver name
 * drives the Printer classification.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Instrumentation;
using System.Linq;
using System.Drawing.Printing;
using System.Diagnostics;

namespace IxleLix
{
    public class PrinterManager
    {
        public static List<Printer> PrinterList { get; set; }
        /// <summary>
        /// The list is replaced before the query runs. If the query fails, the empty or partial
        /// list is still cached and keeps being returned until forceRefresh is true.
        /// </summary>
        public static List<Printer> RefreshPrinterList(bool forceRefresh = false)
        {
            if(PrinterList != null && ! forceRefresh)
                return PrinterList;
            PrinterList = new List<Printer>();
            try
            {
                string query = "SELECT * from Win32_Printer";

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

                ManagementObjectCollection coll = searcher.Get();

                foreach (ManagementObject printer in coll )
                {
                    string name3rd = printer.GetPropertyValue("Name") as string;
                    Logger.info("PrinterManager.RefreshPrinterList:" + name3rd);

                    // This cast and the reads around it sit outside the inner try. A failure here
                    // goes to the outer catch and ends the loop, leaving only the printers added
                    // so far.
                    bool workOffline = (bool)printer.GetPropertyValue("WorkOffline");
                    string driverName = (string)printer.GetPropertyValue("DriverName");
                    Logger.debug("PrinterManager.RefreshPrinterList: DriverName:"+ driverName);
                    printer.GetPropertyValue("DeviceID");
                    printer.GetPropertyValue("Status");
                    try
                    {
                        // The Printer is added before paper options are written, so a failure in
                        // outputPaperOptions still keeps the printer. A constructor failure, such
                        // as a null driver name, skips it.
                        PrinterList.Add(new Printer(name3rd, !workOffline, driverName));
                        BrowserPrintHelper.outputPaperOptions(name3rd);
                    }
                    catch (Exception ex)
                    {
                        Logger.error("PrinterManager.RefreshPrinterList " + ex.Message + " " + ex.StackTrace);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.error("PrinterManager.RefreshPrinterList " + ex.Message + " " + ex.StackTrace);

            }

            return PrinterList;
        }



    }
}
