using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace IxleLix.Tests
{
    /// <summary>
    /// NetworkManager's calls as the server stand-in receives them, the choice of server, and how
    /// an answer from the server becomes a hardware request.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// Reaching this image counts as the server being up; a path the server does not serve
        /// counts as unreachable.
        /// </summary>
        private const string HealthCheck = "http://localhost:8080/portalDispensary/images/csscheckbox.png";

        [Fact]
        public void PreferredServerIsProbedAgainAfterItFails()
        {
            var networkManager = new NetworkManager("localhost");
            Assert.Equal("http://localhost:8080/", networkManager.PreferredUri);
            // With the server up, the local address is preferred and the status is LocalAvailable.
            Assert.Equal(NetworkStatusType.LocalAvailable, networkManager.NetworkStatus);
            Assert.True(NetworkManager.CheckConnectionTo(HealthCheck));
            Assert.False(NetworkManager.CheckConnectionTo("http://localhost:8080/portalDispensary/missing.png"));
            Stand.Server.Stop();
            try
            {
                // With the server stopped, the same manager reports Offline and no preferred URI.
                // The server is restarted in finally so later tests find it.
                Assert.False(NetworkManager.CheckConnectionTo(HealthCheck));
                Assert.Equal(NetworkStatusType.Offline, networkManager.NetworkStatus);
                Assert.Null(networkManager.PreferredUri);
            }
            finally
            {
                Stand.Server.Start();
            }
            // The preferred server is probed again rather than cached, so the restarted server is
            // found without building a new manager.
            Assert.Equal("http://localhost:8080/", networkManager.PreferredUri);
            // An empty subdomain gives no preferred URI.
            Assert.Null(new NetworkManager("").PreferredUri);
        }

        [Fact]
        public async Task EachCallReachesTheServerWithTheBodyItBuilds()
        {
            NetworkManager networkManager = Stand.NetMgr;
            string name = "Calls-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(await networkManager.PostNewLocation(name));
            // The body always carries restaurantId 1 ahead of the name.
            Assert.Equal("{\"restaurantId\":1,\"name\":\"" + name + "\"}", Stand.Body("util/location/create"));
            Location location = await networkManager.GetLocationDetails(name);
            Assert.Equal(1, location.Flag);
            // The lookup is case-sensitive: the lower-cased name finds nothing.
            Assert.Null(await networkManager.GetLocationDetails(name.ToLower()));

            Assert.True(await networkManager.SaveConfig(1, "printing", "paper", "80mm", "Receipt \"paper\"", 0, "localhost"));
            // Quotes inside the description are escaped in the JSON body.
            Assert.Equal("{\"restaurantId\":1,\"category\":\"printing\",\"code\":\"paper\",\"value\":\"80mm\",\"description\":\"Receipt \\\"paper\\\"\",\"currentFlag\":0}", Stand.Body("config/save"));
            Assert.True(await networkManager.UpdateConfig(5, 1, "printing", "paper", "58mm", null, -1, "localhost"));
            // With a null description and flag -1, both are left out of the body, which keeps only
            // id, restaurantId, category, code and value.
            Assert.Equal("{\"id\":5,\"restaurantId\":1,\"category\":\"printing\",\"code\":\"paper\",\"value\":\"58mm\"}", Stand.Body("config/update"));
            Assert.True(await networkManager.PostDeviceDetail("9", "scanner", "dpi", "300"));
            Assert.Equal("{\"detailCategory\":\"scanner\",\"detailName\":\"dpi\",\"detailValue\":\"300\",\"deviceId\":\"9\"}", Stand.Body("util/device/detail/create"));

            string created = await networkManager.PostNewDevice("Calls Label", name, "Calls Label", "1");
            // The new device's id is read from the data of the create answer.
            string deviceId = Stand.Data(created)["id"];
            Assert.True(await networkManager.PutExistingDevice(deviceId, "Renamed", "Calls Label", "1", "1"));
            // The update body adds port 0 and restaurantId 1 to the fields passed in.
            Assert.Equal("{\"id\":\"" + deviceId + "\",\"name\":\"Renamed\",\"ip\":\"Calls Label\",\"port\":0,\"restaurantId\":1,\"typeId\":\"1\"}", Stand.Body("util/device/update"));
            // An id the server does not know makes the update fail, so the call returns false.
            Assert.False(await networkManager.PutExistingDevice("no-such-id", "Renamed", "Calls Label", "1", "1"));

            string image = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var bitmap = new Bitmap(4, 3))
            {
                bitmap.Save(image);
            }
            // One call sends three requests: the image data to the customer's PROFILE image, the
            // file as a form upload, and the signup payload. The payload is wrapped in braces with
            // its backslash doubled.
            Assert.True(await networkManager.PostSnapshellData("12", "Licence", "front.png", image, "abc", "\"firstName\":\"Ann\",\"path\":\"C:\\x\""));
            Assert.Equal("{\"imageData\":\"abc\"}", Stand.Body("customer/12/addimage/PROFILE"));
            Assert.StartsWith("typeId=12&detailName=Licence&fileDescription=Licence&file=uploads", Stand.Body("image/upload/general"));
            Assert.Equal("{\"firstName\":\"Ann\",\"path\":\"C:\\\\x\"}", Stand.Body("customer/signup/restaurant/1/withdriverlicense/basic"));
            // Without detail, file or image data the call returns false.
            Assert.False(await networkManager.PostSnapshellData("12", null, null, null, null, "\"firstName\":\"Bo\""));

            Assert.Contains("SUCCESS", await networkManager.PostJsErrorLog("boom & bust", "app.js", 7, "at x"));
            // The error log is form-encoded, so "boom & bust" becomes boom+%26+bust.
            Assert.Equal("error=boom+%26+bust&file=app.js&line=7&stack=at+x", Stand.Body("/portalDispensary/php/log_js_error.php"));

            // The location only counts as taken once a request poll has been made for it.
            Assert.False(await networkManager.IsLocationTakenAlready(name));
            await networkManager.GetRequestFromServerAsync(name);
            Assert.True(await networkManager.IsLocationTakenAlready(name));
        }

        [Fact]
        public async Task ServerAnswersBecomeHardwareRequests()
        {
            Stand.Devices();
            Location location = await Stand.NewLocation("Convert");
            var manager = new HardwareRequestManager(Stand.NetMgr, location.Name, "localhost");
            // The first pass may only create the device types.
            await manager.UpdateDevices();
            await manager.UpdateDevices();
            string id = location.remoteId;

            // Without an answer there is no request, and an unknown action type such as SHRED also
            // gives null.
            Assert.Null(await manager.ConvertToHardwareRequest(id));
            Assert.Null(await manager.ConvertToHardwareRequest(id, Activity("SHRED", "")));

            // The action type is matched case-insensitively. The customer id takes typeID (7) over
            // typeId (8), and a missing requestedDpi becomes 150.
            var scan = (ScannerRequest)await manager.ConvertToHardwareRequest(id, Activity("page_scan", "\"typeID\":\"7\",\"typeId\":\"8\",\"detailName\":\"Licence\",\"type\":\"ID\""));
            Assert.Equal(new object[] { "7", "Licence", "ID", 150 }, new object[] { scan.CustomerId, scan.DetailName, scan.UploadType, scan.RequestedDpi });
            // An explicit requestedDpi of 0 is kept as 0 rather than replaced by the default 150.
            scan = (ScannerRequest)await manager.ConvertToHardwareRequest(id, Activity("PAGE_SCAN", "\"typeId\":\"8\",\"requestedDpi\":0"));
            Assert.Equal(new object[] { "8", 0 }, new object[] { scan.CustomerId, scan.RequestedDpi });

            var label = (PrintZebraRequest)await manager.ConvertToHardwareRequest(id, Activity("PRINT_ZEBRA", "\"printContent\":\"%5EXA+%7E%2B%5EXZ\""));
            // The content is URL-decoded: %5E gives ^, + a space, %7E ~ and %2B a literal +.
            Assert.Equal("^XA ~+^XZ", label.ContentZPL);

            // The content type "url" is accepted in lower case, and the URL and drawer flag are
            // carried over.
            var fromUrl = (PrintReceiptRequest)await manager.ConvertToHardwareRequest(id, Activity("PRINT_RECEIPT", "\"printContentType\":\"url\",\"printContentURL\":\"http://localhost:8080/r\",\"printPopDrawer\":true"));
            Assert.Equal(new object[] { PrintReceiptRequest.ContentTypes.URL, "http://localhost:8080/r", true }, new object[] { fromUrl.ContentType, fromUrl.ContentURL, fromUrl.PopDrawer });
            var page = (PrintReceiptRequest)await manager.ConvertToHardwareRequest(id, Activity("PRINT_RECEIPT", "\"printContent\":\"<p>Hi</p>\""));
            // Without a content type the content is read as WEBPAGE HTML, and the drawer flag
            // defaults to false.
            Assert.Equal(new object[] { PrintReceiptRequest.ContentTypes.WEBPAGE, "<p>Hi</p>", false }, new object[] { page.ContentType, page.ContentHTML, page.PopDrawer });

            Assert.IsType<AgentRefreshDevicesRequest>(await manager.ConvertToHardwareRequest(id, Activity("AGENT_REFRESH_DEVICES", "")));
        }

        [Fact]
        public async Task DeviceWithTheRequestedRoleIsPreferredOverThePlainPrimary()
        {
            Stand.Devices();
            NetworkManager networkManager = Stand.NetMgr;
            Location location = await Stand.NewLocation("Roles");
            var manager = new HardwareRequestManager(networkManager, location.Name, "localhost");
            await manager.UpdateDevices();
            await manager.UpdateDevices();
            IEnumerable types = Stand.Data(await networkManager.GetDeviceTypeListAsync());
            // The ZEBRA type id is taken from the server's list, which the two UpdateDevices
            // passes above made sure exists.
            string zebraType = (string)types.Cast<Dictionary<string, object>>().First(t => (string)t["typeName"] == "ZEBRA")["id"];
            foreach (string[] device in new[] { new[] { "Label Shipping", "SHIPPING" }, new[] { "Label Plain", "ZEBRA" } })
            {
                string created = await networkManager.PostNewDevice(device[0], location.Name, device[0], zebraType);
                string deviceId = Stand.Data(created)["id"];
                // Both devices are saved as primary at this location, one with role SHIPPING and
                // one with role ZEBRA.
                Assert.True(await networkManager.PostDeviceLocationSave(deviceId, location.remoteId, location.remoteId, device[1], true));
            }
            string id = location.remoteId;

            var withRole = await manager.ConvertToHardwareRequest(id, Activity("PRINT_ZEBRA", "\"printContent\":\"x\",\"printDeviceRole\":\"SHIPPING\""));
            // A requested role picks the device saved with that role. DeviceId is that device's
            // ip, the printer name.
            Assert.Equal("Label Shipping", withRole.DeviceId);
            var withoutRole = await manager.ConvertToHardwareRequest(id, Activity("PRINT_ZEBRA", "\"printContent\":\"x\""));
            // Without a role, the device whose role is ZEBRA is picked.
            Assert.Equal("Label Plain", withoutRole.DeviceId);
            var noScanner = await manager.ConvertToHardwareRequest(id, Activity("PAGE_SCAN", ""));
            // With no scanner at the location a request still comes back, but with a null
            // DeviceId.
            Assert.Null(noScanner.DeviceId);
        }

        private static string Activity(string actionType, string payload)
        {
            // The payload text is inserted between braces as it stands, so callers pass its JSON
            // members without the outer braces.
            return "{\"resultCode\":\"SUCCESS\",\"data\":{\"actionType\":\"" + actionType + "\",\"payload\":{" + payload + "}}}";
        }
    }
}
