/*
 * Checks HardwareManager, Printer, WiaScanner and the Base64 helpers directly in this process,
 * without the agent's polling loop. Devices come from the folders Stand.Devices builds. For
 * printers, the files named driver, offline and papers decide the model, the online state and the
 * paper names that get logged. Scans land as images in the temp directory and raw prints as
 * numbered .prn files, and the tests read both back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IxleLix.Tests
{
    /// <summary>
    /// This machine's printers and scanners as HardwareManager lists them, and the rules that
    /// printing and scanning rest on.
    /// </summary>
    public class HardwareTests
    {
        [Fact]
        public void PrintersAndScannersAreListedWithWhatTheyCanDo()
        {
            string devices = Stand.Devices("printers/Desk Epson=EPSON TM-T88V Receipt", "printers/Label Shelf=ZDesigner GK420d", "scanners/scan-list=Flatbed List");
            // Only the label printer is marked offline, so it alone reports IsOnline False at 362.
            File.WriteAllText(Path.Combine(devices, "printers", "Label Shelf", "offline"), "");
            // The paper names are not part of the listing; they only show up in the log line
            // checked at 363.
            File.WriteAllText(Path.Combine(devices, "printers", "Desk Epson", "papers"), "Roll Paper 80 x 297 mm\n");
            long log = Stand.LogLength;

            var printers = HardwareManager.Instance.GetAllPrinterDevices(true);
            // The printers are listed in ordinal order of their folder names, so "Desk Epson"
            // comes before "Label Shelf".
            Assert.Equal(new[] { "Desk Epson RECEIPT_EPSON True", "Label Shelf ZEBRA False" }, printers.Select(p => p.Name + " " + p.PrinterModel + " " + p.IsOnline));
            Assert.Contains("BrowserPrintHelper.outputPaperOptions printer: Desk Epson paper: Roll Paper 80 x 297 mm", Stand.LogSince(log));

            // Each scanner is listed as its display name followed by its id.
            Assert.Equal(new[] { Tuple.Create("Flatbed List", "scan-list") }, HardwareManager.Instance.GetAllWiaDevices(true));
            Assert.Equal(new List<int> { 100, 150, 200, 300, 600 }, HardwareManager.Instance.GetSupportedDpiForFlatbedScanner("scan-list"));
            // An unknown scanner id gives null rather than an empty list.
            Assert.Null(HardwareManager.Instance.GetSupportedDpiForFlatbedScanner("scan-gone"));

            // The UUID is upper-case hex grouped 8-4-4-4-12.
            Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", HardwareManager.getMachineUUID());
        }

        [Fact]
        public void PrinterModelFollowsTheDriverNameInOrderAndGivesItsDrawerCode()
        {
            // The driver name is read in order and case-insensitively. "Star" makes RECEIPT_STAR
            // even though EPSON, Receipt and ZPL follow. "epson ... receipt" makes RECEIPT_EPSON
            // even though ZDesigner follows.
            Assert.Equal(Printer.PrinterModels.RECEIPT_STAR, new Printer("p", true, "Star TSP100 EPSON Receipt ZPL").PrinterModel);
            Assert.Equal(Printer.PrinterModels.RECEIPT_EPSON, new Printer("p", true, "epson TM-T88V receipt ZDesigner").PrinterModel);
            // EPSON without Receipt does not make a receipt printer, and ZPL makes its type ZEBRA.
            Assert.Equal(Printer.PrinterTypes.ZEBRA, new Printer("p", true, "EPSON ZPL").PrinterType);
            foreach (string driver in new[] { "Generic EPL", "GK420d", "ZDesigner LP 2844" })
            {
                // EPL, GK420d or ZDesigner each make the model ZEBRA on their own.
                Assert.Equal(Printer.PrinterModels.ZEBRA, new Printer("p", true, driver).PrinterModel);
            }
            Assert.Equal(Printer.PrinterTypes.GENERAL, new Printer("p", true, "HP LaserJet").PrinterType);

            // popCode returns a string. Encoding.Default turns it into the bytes the receipt job
            // at 286 writes.
            Assert.Equal(new byte[] { 27, 112, 0, 0x55, 0x55, 10 }, Encoding.Default.GetBytes(new Printer("p", true, "EPSON Receipt").popCode()));
            Assert.Equal("\a", new Printer("p", true, "Star TSP100").popCode());
            // Label and general printers have no drawer, so popCode is null for both.
            Assert.Null(new Printer("p", true, "ZDesigner GK420d").popCode());
            Assert.Null(new Printer("p", true, "HP LaserJet").popCode());
        }

        [Fact]
        public void PrintRawWritesTheBytesOrReturnsFalse()
        {
            string devices = Stand.Devices("printers/Raw Label=ZDesigner GK420d");
            Assert.True(new Printer("Raw Label", true, "ZDesigner GK420d").PrintRaw("^XA\u001b^XZ"));
            Assert.Equal("^XA\u001b^XZ", File.ReadAllText(Path.Combine(devices, "printers", "Raw Label", "1.prn")));
            // A printer with no folder under DEVICES_DIR cannot be written to, so PrintRaw returns
            // false instead of throwing.
            Assert.False(new Printer("Gone Label", true, "ZDesigner GK420d").PrintRaw("^XA^XZ"));
        }

        [Fact]
        public void ScanSnapsTheDpiToOneTheScannerTakes()
        {
            Stand.Devices("scanners/scan-snap=Flatbed Snap");
            WiaScanner scanner = WiaScannerManager.GetAllScanners(true).Single();
            // Exact, nearest below, and the smallest when none is below.
            foreach (var dpi in new[] { Tuple.Create(200, 200), Tuple.Create(250, 200), Tuple.Create(50, 100) })
            {
                // 200 is taken as is. 250 falls to 200, the nearest supported dpi below it. 50 has
                // none below, so it rises to 100, the smallest. The image is dpi × 8.5 by dpi ×
                // 11, so 200 gives 1700 by 2200.
                string path = scanner.Scan(WiaScanner.FORMAT_PNG, dpi.Item1, 1);
                // The scan is saved directly in the temp directory.
                Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
                using (Image image = Image.FromFile(path))
                {
                    Assert.Equal(new Size(dpi.Item2 * 17 / 2, dpi.Item2 * 11), image.Size);
                }
            }
        }

        [Fact]
        public void ImagesAndFilesAreEncodedAndLocationsSortByName()
        {
            // No NetworkManager is needed, since only the encoding helpers are called.
            var manager = new HardwareRequestManager(null, "Front", "localhost");
            using (var image = new Bitmap(2, 2))
            {
                // HardwareRequestManager encodes a bitmap as PNG, while NetworkManager's static
                // helper encodes it as JPEG, as the leading signature bytes show.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(manager.ConvertToBase64(image)).Take(4));
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String(NetworkManager.ConvertToBase64(image)).Take(2));
            }
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 0, 1, 2, 250 });
            // A file is encoded as its raw bytes, so 00 01 02 FA gives "AAEC+g==" from both
            // helpers.
            Assert.Equal("AAEC+g==", manager.ConvertToBase64(file));
            Assert.Equal("AAEC+g==", NetworkManager.ConvertToBase64(file));

            var locations = new List<Location> { new Location { Name = "Front" }, new Location { Name = "Back" }, new Location { Name = "Cellar" } };
            // Location sorts by Name, so Front, Back and Cellar become Back, Cellar and Front.
            locations.Sort();
            Assert.Equal(new[] { "Back", "Cellar", "Front" }, locations.Select(l => l.Name));
        }
    }
}
