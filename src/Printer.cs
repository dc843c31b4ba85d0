/*
 * Wraps one installed printer and classifies it from its driver name into a type and model when it
 * is constructed. The model then decides how receipt content is printed: Star receipt printers get
 * a BrowserPrintHelper built with an extra 120 argument, and popCode supplies the drawer-open
 * string that is passed with each URL or HTML print. PrintRaw sends text straight to the printer
 * by name through RawPrinterHelper and serializes calls on the same instance.
 */
using System;
using System.Linq;
using System.Text;


namespace IxleLix
{
    public class Printer
    {
        /// <summary>
        /// PrinterTypes is the broad family; PrinterModels splits receipt printers by maker because
        /// popCode and paper handling differ between Epson and Star.
        /// </summary>
        public enum PrinterTypes { ZEBRA, RECEIPT, GENERAL };
        public enum PrinterModels { ZEBRA, RECEIPT_EPSON, RECEIPT_STAR, RECEIPT_GENERAL, GENERAL };
        /// <summary>
        /// These initial values are always overwritten, because every branch of the constructor
        /// assigns both fields.
        /// </summary>
        public PrinterTypes PrinterType = PrinterTypes.GENERAL;
        public PrinterModels PrinterModel = PrinterModels.GENERAL;

        public string Name { get; private set; }
        public string DriverName { get; private set; }
        public bool IsOnline { get; private set; }
        /// <summary>
        /// driverName must not be null, since ToUpper is called on it. The checks run in order, so
        /// Star wins over any later match. For example, "EPSON TM Receipt" gives RECEIPT_EPSON,
        /// "ZDesigner GK420d" gives ZEBRA, and an Epson driver without "RECEIPT" falls through to
        /// GENERAL.
        /// </summary>
        public Printer(string name, bool status, string driverName)
        {
            this.Name = name;
            this.IsOnline = status;
            this.DriverName = driverName;
            if(driverName.ToUpper().Contains("STAR"))
            {
                PrinterType = PrinterTypes.RECEIPT;
                PrinterModel = PrinterModels.RECEIPT_STAR;
            }
            else if(driverName.ToUpper().Contains("EPSON") && driverName.ToUpper().Contains("RECEIPT"))
            {
                PrinterType = PrinterTypes.RECEIPT;
                PrinterModel = PrinterModels.RECEIPT_EPSON;
            }
            else if(driverName.ToUpper().Contains("ZPL") || driverName.ToUpper().Contains("EPL") || driverName.ToUpper().Contains("GK420") || driverName.ToUpper().Contains("ZDESIGNER") )

             {
                PrinterType = PrinterTypes.ZEBRA;
                PrinterModel = PrinterModels.ZEBRA;
            }
            else
            {
                PrinterType = PrinterTypes.GENERAL;
                PrinterModel = PrinterModels.GENERAL;
            }
        }

        /// <summary>
        /// Returns true only when the content type is URL or WEBPAGE and the helper call does not
        /// throw. Any other type returns false, and an exception is logged with the request's
        /// device id and stack trace before false is returned.
        /// </summary>
        public bool PrintReceiptPrinterRequest(PrintReceiptRequest rpr)
        {
            try
            {
                Logger.info("Printer.PrintReceiptPrinterRequest Starting");
                BrowserPrintHelper browserPrintHelper = null;
                if (PrinterModel == PrinterModels.RECEIPT_STAR)
                {
                    Logger.info("Printer.PrintReceiptPrinterRequest Rrinter Model RECEIPT_STAR - setting star paper size");
                    browserPrintHelper = new BrowserPrintHelper(Name, 120);
                }
                else
                {
                    Logger.info("Printer.PrintReceiptPrinterRequest Rrinter Model ELSE - setting paper size" + PrinterModel.ToString());
                    browserPrintHelper = new BrowserPrintHelper(Name);
                }
                if (rpr.ContentType == PrintReceiptRequest.ContentTypes.URL)
                {
                    // For models other than Epson or Star receipt printers, popCode returns null,
                    // so no drawer code is passed along.
                    browserPrintHelper.PrintPageURL(rpr.ContentURL, rpr.PopDrawer, popCode());
                }
                else if (rpr.ContentType == PrintReceiptRequest.ContentTypes.WEBPAGE)
                {
                    browserPrintHelper.PrintPageString(rpr.ContentHTML, Name, rpr.PopDrawer, popCode());
                }
                else
                    return false;
                return true;
            }
            catch (Exception ex)
            {
                Logger.error("Printer.PrintRequest Printer: " + rpr.DeviceId + " Exception:" + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Epson models get a fixed byte sequence turned into a string with the system default code
        /// page, and Star models get a single control character. Every other model gets null.
        /// </summary>
        public string popCode()
        {
            if (PrinterModel == PrinterModels.RECEIPT_EPSON)
            {
                byte[] open_cash_drw = new byte[] { 27, 112, 0, 0x55, 0x55, 10 };
                return Encoding.Default.GetString(open_cash_drw);
            }
            if (PrinterModel == PrinterModels.RECEIPT_STAR)
            {
                return '\x07'.ToString();
            }
            return null;
        }
        /// <summary>
        /// Synchronized locks on this instance, so concurrent raw prints to one Printer object run
        /// one at a time, while separate Printer objects do not block each other.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool PrintRaw(string s)
        {
            try
            {
                 RawPrinterHelper.SendStringToPrinter(Name, s);
                return true;
            }
            catch
            {
                // Any failure is swallowed without logging, and the caller only sees false.
                return false;
            }
        }
    }
}
