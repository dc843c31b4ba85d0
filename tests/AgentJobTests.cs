using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HintsService;
using IxleLix.Objects;
using Xunit;

namespace IxleLix.Tests
{
    /// <summary>
    /// The agent's jobs, each carried out by a loop polling the server stand-in for its own
    /// location.
    /// </summary>
    public class AgentJobTests
    {
        [Fact]
        public async Task StartedAgentRegistersItsLabelPrinterAndPrintsAQueuedLabel()
        {
            // The agent executable is expected beside the test assembly and is run under mono,
            // both here without arguments and below with the server host and location name.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxleLix.exe");
            using (Process usage = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // With no arguments the agent only prints its usage text and exits, so ReadToEnd
                // returns once that text is written.
                Assert.StartsWith("Usage:", usage.StandardOutput.ReadToEnd());
            }
            // The ZDesigner driver makes this a ZEBRA label printer, which the agent is expected
            // to register as the location's primary device.
            string devices = Stand.Devices("printers/Label Start=ZDesigner GK420d");
            Location location = await Stand.NewLocation("Start");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" localhost " + location.Name)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var output = new StringBuilder();
            using (Process agent = Process.Start(start))
            {
                agent.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
                agent.BeginOutputReadLine();
                // The server stores the printer's name in the device's ip field, so "Label Start"
                // comes back there.
                var registered = (await Stand.LocationDevices(location, 1)).Single();
                Assert.Equal("Label Start", registered["ip"]);
                Assert.Equal(1, registered["isPrimary"]);
                // The content is URL-encoded: %5E decodes to ^, + to a space and %7E to ~. The
                // text written at 202 is therefore "^XA^FDHello ~ world^FS^XZ".
                await Stand.Queue(location, "PRINT_ZEBRA", "\"printContent\":\"%5EXA%5EFDHello+%7E+world%5EFS%5EXZ\"");
                await Stand.WaitUntil(() => { lock (output) return Task.FromResult(output.ToString().Contains("SUCCESS: Label printed.")); }, "the label");
                Assert.Equal("^XA^FDHello ~ world^FS^XZ", File.ReadAllText(Path.Combine(devices, "printers", "Label Start", "1.prn")));
                // The agent is expected to exit within 30 seconds once its standard input is
                // closed.
                agent.StandardInput.Close();
                Assert.True(agent.WaitForExit(30000));
            }
        }

        [Fact]
        public async Task AgentRegistersDevicesWithTheirRolesAndAgainWhenAsked()
        {
            // A scanner entry gives its id as the folder name and its display name as the text
            // after =. A printer entry gives its name, then its driver.
            string devices = Stand.Devices("scanners/scan-reg=Flatbed Reg", "printers/Receipt Reg=EPSON TM-T20 Receipt");
            // Against a server without device types, the first pass only creates them, and the
            // next registers the devices with the types' ids.
            Stand.Server.Stop();
            // The shared server is stopped so that the fresh one can serve in its place. The
            // finally block starts it again so that later tests find it.
            var fresh = new HintsServer("Fresh");
            fresh.Start();
            try
            {
                var firstAgent = new HardwareRequestManager(Stand.NetMgr, "Fresh", "localhost");
                await firstAgent.UpdateDevices();
                // After the first pass no device has been created, only the types.
                Assert.DoesNotContain(fresh.Received, r => r[1].EndsWith("util/device/create"));
                await firstAgent.UpdateDevices();
                // Two devices, one scanner and one printer, give two create requests on the second
                // pass, each naming the typeId it now has.
                Assert.Equal(2, fresh.Received.Count(r => r[1].EndsWith("util/device/create") && r[2].Contains("\"typeId\":\"")));
            }
            finally
            {
                fresh.Stop();
                Stand.Server.Start();
            }
            Location location = await Stand.NewLocation("Register");
            // Taken before the agent starts, so LogSince below sees only this agent's lines.
            long log = Stand.LogLength;
            await Stand.WithAgent(location, async () =>
            {
                var registered = await Stand.LocationDevices(location, 2);
                // Each entry is the role followed by the ip. The scanner is registered under its
                // id with FLAT_BED and the EPSON receipt printer under its name with RECEIPT,
                // sorted so that the server's order does not matter.
                Assert.Equal(new[] { "FLAT_BED scan-reg", "RECEIPT Receipt Reg" }, registered.Select(d => d["deviceRole"] + " " + d["ip"]).OrderBy(d => d));
                Assert.Contains("\"machine\":\"" + location.Name + "-" + HardwareManager.getMachineUUID() + "\"", Stand.Body("util/device/create"));
                foreach (int dpi in new[] { 100, 150, 200, 300, 600 })
                {
                    // The scanner's supported dpi values are logged one per line, each line ending
                    // right after the number.
                    Assert.Contains("HardwareRequestManager:requestedDpi:" + dpi + Environment.NewLine, Stand.LogSince(log));
                }

                // A printer folder added while the agent runs is not registered until
                // AGENT_REFRESH_DEVICES is queued, which is why the count of 3 is only awaited
                // afterwards.
                Directory.CreateDirectory(Path.Combine(devices, "printers", "Label Reg"));
                File.WriteAllText(Path.Combine(devices, "printers", "Label Reg", "driver"), "ZDesigner GK420d");
                await Stand.Queue(location, "AGENT_REFRESH_DEVICES", "");
                registered = await Stand.LocationDevices(location, 3);
                Assert.Equal(3, registered.Count);
                // The new label printer is registered with role ZEBRA and as primary, alongside
                // the two devices already there.
                Assert.Contains(registered, d => (string)d["ip"] == "Label Reg" && (string)d["deviceRole"] == "ZEBRA" && (int)d["isPrimary"] == 1);
            });
        }

        [Fact]
        public async Task PageScanIsScannedAtTheRequestedDpiAndUploaded()
        {
            Stand.Devices("scanners/scan-page=Flatbed Page");
            Location location = await Stand.NewLocation("Scan");
            long log = Stand.LogLength;
            await Stand.WithAgent(location, async () =>
            {
                await Stand.LocationDevices(location, 1);
                // requestedDpi 100 makes the scan 8.5 by 11 inches at 100 dpi, which is the 850 by
                // 1100 checked at 266.
                await Stand.Queue(location, "PAGE_SCAN", "\"requestedDpi\":100,\"typeId\":\"77\",\"detailName\":\"Licence\",\"type\":\"ID\"");
                await Stand.WaitForLog(log, "message: Scan complete.");
                string upload = Stand.Body("file/restaurant/1/image/upload/general");
                // The upload body is form-encoded. The file value after "file=" is a path
                // beginning with "uploads", read relative to the current directory.
                Assert.StartsWith("uploadType=ID&typeId=77&detailName=Licence&fileDescription=Licence&file=uploads", upload);
                using (Image image = Image.FromFile(Path.GetFullPath(upload.Split(new[] { "file=" }, StringSplitOptions.None)[1])))
                {
                    Assert.Equal(new Size(850, 1100), image.Size);
                }
            });
        }

        [Fact]
        public async Task ReceiptIsPrintedAsTextThenTheDrawerOpens()
        {
            string devices = Stand.Devices("printers/Epson Desk=EPSON TM-T88V Receipt", "printers/Star Desk=Star TSP100");
            Location location = await Stand.NewLocation("Receipt");
            long log = Stand.LogLength;
            await Stand.WithAgent(location, async () =>
            {
                await Stand.LocationDevices(location, 2);
                // In the HTML, \\n in the JSON becomes a newline and &amp; an ampersand. The
                // WEBPAGE type makes the agent print the page as plain text, and printPopDrawer
                // adds the drawer job.
                await Stand.Queue(location, "PRINT_RECEIPT", "\"printContentType\":\"WEBPAGE\",\"printPopDrawer\":true,"
                    + "\"printContent\":\"<html><body>\\n  <h2>Shop</h2>\\n  <p>Tea &amp; cake</p><br>Total 3.50\\n</body></html>\"");
                await Stand.WaitForLog(log, "message: Receipt printed.");
            });
            string epson = Path.Combine(devices, "printers", "Epson Desk");
            // The expected text drops the tags and indentation and decodes &amp;. It puts an empty
            // line between the paragraph and the text after <br> and has no trailing newline.
            Assert.Equal("Shop\nTea & cake\n\nTotal 3.50", File.ReadAllText(Path.Combine(epson, "1.prn")));
            // The drawer code is sent as its own second job, 2.prn, after the receipt text.
            Assert.Equal(new byte[] { 27, 112, 0, 0x55, 0x55, 10 }, File.ReadAllBytes(Path.Combine(epson, "2.prn")));

            // A page from a URL, on a Star printer: the drawer code is BEL.
            string page = Path.Combine(devices, "receipt.html");
            File.WriteAllText(page, "<div>Thank&nbsp;you</div>");
            var star = PrinterManager.RefreshPrinterList(false).Single(p => p.Name == "Star Desk");
            // A URL request hands over the page's file URI rather than the HTML, with the drawer
            // flag set.
            Assert.True(star.PrintReceiptPrinterRequest(new PrintReceiptRequest("Star Desk", PrintReceiptRequest.ContentTypes.URL, new Uri(page).AbsoluteUri, true)));
            // &nbsp; becomes U+00A0 rather than a plain space, and this text ends in a newline.
            Assert.Equal("Thank\u00a0you\n", File.ReadAllText(Path.Combine(devices, "printers", "Star Desk", "1.prn")));
            // A Star printer's drawer code is the single BEL character.
            Assert.Equal("\a", File.ReadAllText(Path.Combine(devices, "printers", "Star Desk", "2.prn")));
        }

        [Fact]
        public async Task OfflinePrinterAndMissingDeviceAreReported()
        {
            string devices = Stand.Devices("printers/Label Off=ZDesigner GK420d");
            File.WriteAllText(Path.Combine(devices, "printers", "Label Off", "offline"), "");
            Location location = await Stand.NewLocation("Errors");
            long log = Stand.LogLength;
            await Stand.WithAgent(location, async () =>
            {
                await Stand.LocationDevices(location, 1);
                await Stand.Queue(location, "PRINT_ZEBRA", "\"printContent\":\"%5EXA%5EXZ\"");
                // The offline printer is still registered, but the job is refused and reported
                // with an ERROR status.
                await Stand.WaitForLog(log, "Status: ERROR message: Error Offline. Check Printer.");
                await Stand.Queue(location, "PRINT_RECEIPT", "\"printContent\":\"<p>Hi</p>\"");
                // The location has no receipt printer, so PRINT_RECEIPT fails to find one rather
                // than falling back to the label printer.
                await Stand.WaitForLog(log, "Status: ERROR message: Selected receipt printer cannot be located.");
            });
            // The refused label job left no file behind.
            Assert.False(File.Exists(Path.Combine(devices, "printers", "Label Off", "1.prn")));
        }

        [Fact]
        public void StatusUpdateReachesTheControllerAndTheLogFile()
        {
            // A fresh Guid makes the message unique, so the log check at 332 cannot match a line
            // from another test.
            string message = "Status check " + Guid.NewGuid();
            long log = Stand.LogLength;
            var console = new StringWriter();
            TextWriter original = Console.Out;
            // The console is swapped only for this call and restored in finally even if it throws,
            // because the controller writes the status line to Console.Out.
            Console.SetOut(console);
            try
            {
                new NetworkManager("localhost") { StatusContentController = new StatusContentController() }.SendStatusUpdate(StatusLevel.SUCCESS, message);
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Contains("SUCCESS: " + message + Environment.NewLine, console.ToString());
            Assert.Contains("INFO:NetowrkManager.SendStatusUpdate Status: SUCCESS message: " + message, Stand.LogSince(log));
        }
    }
}
