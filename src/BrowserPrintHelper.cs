using System;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxleLix
{
    /// <summary>
    /// Prints a web page on a receipt printer as plain receipt text.
    /// </summary>
    public class BrowserPrintHelper
    {
        private string printerName;
        private int paperSize;

        public BrowserPrintHelper(string printerName, int paperSize = 0)
        {
            this.printerName = printerName;
            this.paperSize = paperSize;
        }

        /// <summary>
        /// Downloads the page (any URL WebClient reads, file:// too) and prints it on this helper's
        /// printer.
        /// </summary>
        public void PrintPageURL(string url, bool popDrawer, string popCode)
        {
            Logger.info("BrowserPrintHelper.PrintPageURL url: " + url);
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                PrintPageString(client.DownloadString(url), printerName, popDrawer, popCode);
            }
        }

        /// <summary>
        /// Prints the page as receipt text, then the drawer code as a document of its own when
        /// popDrawer is set and the printer has one.
        /// </summary>
        public void PrintPageString(string html, string printerName, bool popDrawer, string popCode)
        {
            Logger.info("BrowserPrintHelper.PrintPageString printer: " + printerName + " paperSize: " + paperSize + " popDrawer: " + popDrawer);
            RawPrinterHelper.SendStringToPrinter(printerName, ReceiptText(html));
            if (popDrawer && popCode != null)
            {
                RawPrinterHelper.SendStringToPrinter(printerName, popCode);
            }
        }

        /// <summary>
        /// Runs of white space become one space, tags are dropped, br, p, div, tr, li and headings
        /// end a line, and entities are decoded.
        /// </summary>
        private static string ReceiptText(string html)
        {
            string text = Regex.Replace(html, @"\s+", " ");
            text = Regex.Replace(text, @"<(br|/(p|div|tr|li|h[1-6]))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            return Regex.Replace(text, " *\n *", "\n").Trim(' ');
        }

        /// <summary>
        /// Logs each paper name that WMI gives for the printer.
        /// </summary>
        public static void outputPaperOptions(string printerName)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * from Win32_Printer");
            foreach (ManagementObject printer in searcher.Get())
            {
                if (printer.GetPropertyValue("Name") as string == printerName)
                {
                    foreach (string paperName in (string[])printer.GetPropertyValue("PrinterPaperNames"))
                    {
                        Logger.info("BrowserPrintHelper.outputPaperOptions printer: " + printerName + " paper: " + paperName);
                    }
                }
            }
        }
    }
}
