/*
 * Connects a local hardware agent to a server. A background loop fetches the location once, makes
 * sure the server knows the three device type ids and this machine's scanners and printers, then
 * keeps asking the server for the next hardware request at that location. Each JSON reply is
 * parsed into a scanner, receipt, label or refresh request, with the target device picked from the
 * location's primary devices, and carried out on local WIA scanners or printers while status
 * updates report progress. The type ids, cached location and loop flag are instance fields shared
 * by these steps, and UpdateDevices must fill all three type ids before any pass gets past setup.
 * A failure in a pass is caught inside the loop, which waits and tries again until
 * StopInfiniteLoop clears the flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Drawing.Imaging;

namespace IxleLix {
    /// <summary>
    /// This class manages device requests received from the server.
    /// </summary>
    public class HardwareRequestManager {

        private static HardwareRequestManager instance;
        /// <summary>
        /// Only stores its arguments; nothing reaches the network until StartInfiniteLoop or
        /// UpdateDevices runs. locationName is used to look up the location, to poll for requests
        /// and as the prefix of the machine id sent with posted devices.
        /// </summary>
        public HardwareRequestManager(NetworkManager networkManager, string locationName, string subDomain) {
            this.networkManager = networkManager;
            this.locationName = locationName;
            this.subDomain = subDomain;
        }
        /// <summary>
        /// Server ids of the WIA scanner, receipt printer and ZEBRA label printer device types.
        /// They stay null until UpdateDevices finds the matching type names in the server's list,
        /// and while any one is null each loop pass calls UpdateDevices again.
        /// </summary>
        private string WiaTypeId;
        private string ReceiptTypeId;
        private string ZebraTypeId;
        private string locationName;
        /// <summary>
        /// Location fetched by name from the server; getThisLocation fills it once, and
        /// UpdateDevices overwrites it for every device it posts.
        /// </summary>
        private Location thisLocation;
        private String subDomain;
        private NetworkManager networkManager;
        /// <summary>
        /// Set by StartInfiniteLoop and cleared by StopInfiniteLoop. The loop reads it only before
        /// each pass, so clearing it takes effect after the current pass ends, including any wait
        /// for a server request.
        /// </summary>
        private bool infiniteLoop;
        /// <summary>
        /// Returns a location if it can be found
        /// </summary>
        /// <returns></returns>
        private async Task<Location> getThisLocation() {
            // Only a non-null result is kept, so if the server returns no location the next call
            // asks again.
            if (thisLocation == null) {
                return thisLocation = await networkManager.GetLocationDetails(locationName);
            }
            return thisLocation;
        }
        /// <summary>
        /// Updates devices and
        /// performs initial setup of hardware
        /// </summary>
        /// <returns></returns>
        private async Task checkAndPerformInitialUpdateDevices() {
            // The type ids double as a setup-done flag. Once a successful UpdateDevices finds all
            // three types on the server they are set and this step is skipped. UpdateDevices
            // swallows its own errors, so a failed attempt is simply retried on the next loop
            // pass.
            if (WiaTypeId == null || ReceiptTypeId == null || ZebraTypeId == null) {
                // Device has not been updated since startup, Update Devices and Refresh local device list
                await UpdateDevices();//update devices
            }
        }
        /// <summary>
        /// Updates the backend device list so that all devices have their states updated
        /// </summary>
        /// <returns></returns>
        public async Task UpdateDevices() {
            // Works in four stages. It learns or creates the three device types, reads the
            // server's device records, matches them against the scanners and printers found on
            // this machine, and posts any local device the server lacks, saving each one to this
            // location with a role. Any exception ends the pass with an error log and status, and
            // ids already assigned keep their values.
            try {
                bool wiaFound = false, receiptFound = false, zebraFound = false;
                networkManager.SendStatusUpdate(StatusLevel.INFO, "Getting Current Devices...");
                //fix device types
                string deviceTypesString = await networkManager.GetDeviceTypeListAsync();
                var deviceTypeJavascriptSerializer = new JavaScriptSerializer();
                var deviceTypeResultResponse = deviceTypeJavascriptSerializer.Deserialize<dynamic>(deviceTypesString);
                // Only a SUCCESS reply is read; otherwise no ids are set and all three types are
                // posted below as if missing.
                if (deviceTypeResultResponse["resultCode"].Equals("SUCCESS")) {
                    var deviceTypes = deviceTypeResultResponse["data"];
                    foreach (var deviceType in deviceTypes) {
                        var id = deviceType["id"];
                        var typeName = deviceType["typeName"];//device family one of RECEIPT, zebra, wia
                        var desc = deviceType["description"];//model
                        var currentFlag = deviceType["currentFlag"];
                        // Type names are compared exactly: the scanner type must be named wia in
                        // lower case, and the other two RECEIPT and ZEBRA in upper case. If a name
                        // appears more than once, the last record's id wins.
                        if (typeName == "wia") {
                            WiaTypeId = id;
                            wiaFound = true;
                        }
                        if (typeName == "ZEBRA") {
                            ZebraTypeId = id;
                            zebraFound = true;
                        }
                        if (typeName == "RECEIPT") {
                            ReceiptTypeId = id;
                            receiptFound = true;
                        }
                    }
                }


                // A missing type is posted under the same name these checks look for, for example
                // ZEBRA, so the next pass finds it. Its new id is not read from the post reply.
                if (!wiaFound) {
                    await networkManager.PostNewDeviceType("flatBedScanner", "wia", 1);
                }
                if (!receiptFound) {
                    await networkManager.PostNewDeviceType("RECEIPT", "RECEIPT", 1);
                }
                if (!zebraFound) {
                    await networkManager.PostNewDeviceType("LABEL", "ZEBRA", 1);
                }
                // Devices are posted only once every type id is known; the next loop pass reads
                // the ids of the types posted above.
                if (WiaTypeId == null || ReceiptTypeId == null || ZebraTypeId == null) {
                    return;
                }
                //detect pre-1.12.13 install which didn't have machineUUID issue
                bool preMachineDevice = false;
                var hintsDevicesToUpdate = new List<HintsDevice>();//use to mark currently connected devices as online
                // An empty reply skips straight to local discovery, so every local scanner and
                // printer is treated as new and posted.
                var devicesString = await networkManager.GetDeviceListAsync();
                if (!String.IsNullOrEmpty(devicesString)) {
                    var deviceJavascriptSerializeer = new JavaScriptSerializer();
                    var deviceResultResponse = deviceJavascriptSerializeer.Deserialize<dynamic>(devicesString);
                    // Each record's ip field holds the local identifier the device was posted with
                    // (printer name or scanner id), which is what the matching below compares
                    // against.
                    foreach (var remoteDevice in deviceResultResponse["data"]) {
                        string deviceMachine = null;
                        try {
                            // Reading a missing key from the deserialized dictionary throws
                            // KeyNotFoundException, which is how records without a machine field
                            // are detected.
                            deviceMachine = remoteDevice["machine"];   //can be null is pre 1.12.13 version
                        } catch (KeyNotFoundException) {
                            preMachineDevice = true;
                            deviceMachine = null;
                            Logger.info("HardwareRequestManager.updateDevices pre 1.12.13 no machine");
                        }
                        // Every record starts offline (0), and the check-off below sets 1 for
                        // records this machine still has.
                        hintsDevicesToUpdate.Add(new HintsDevice {
                            LocalId = remoteDevice["ip"],
                            Machine = deviceMachine,
                            RemoteId = remoteDevice["id"],
                            Name = remoteDevice["name"],
                            TypeId = remoteDevice["typeId"],
                            StatusFlag = "0" //default offline
                        });
                    }
                }
                // Identifies this machine to the server: with location Front and machine id abc it
                // is Front-abc. Records posted from another machine at the same location carry a
                // different value and do not count as this machine's devices.
                string machineUUID = locationName + "-" + HardwareManager.getMachineUUID();

                networkManager.SendStatusUpdate(StatusLevel.INFO, "Searching for Flatbed and Page Scanners...");
                //get devices
                var wiaList = HardwareManager.Instance.GetAllWiaDevices(true);//makes sure hardware is reinitialized
                networkManager.SendStatusUpdate(StatusLevel.INFO, "Searching for Printers...");
                var printList = HardwareManager.Instance.GetAllPrinterDevices(true);//makes sure hardware is reinitialized
                //checkoff devices on server list
                foreach (var hintsDevice in hintsDevicesToUpdate) {
                    //printers first
                    foreach (var printer in printList) {
                        if (printer.Name == hintsDevice.LocalId && hintsDevice.Machine == machineUUID) {
                            hintsDevice.StatusFlag = "1";
                            break;
                        }
                    }
                    // Records already matched to a printer skip the scanner check.
                    if (hintsDevice.StatusFlag == "1") {
                        // status has been updated, go on to the next server record
                        continue;
                    }
                    //wia last
                    foreach (var wiaItem in wiaList) {
                        // Item2 of each WIA tuple is the identifier stored as LocalId, and Item1
                        // is the display name, as used when posting new scanners below.
                        if (wiaItem.Item2 == hintsDevice.LocalId) {
                            if (preMachineDevice || hintsDevice.Machine == machineUUID) {
                                hintsDevice.StatusFlag = "1";
                                break;
                            }
                        }
                    }
                }
                //find new devices to add
                var devicesToAdd = new List<HintsDevice>();//use to mark currently connected devices as online with updates
                //wia first
                foreach (var wiaItem in wiaList) {
                    var found = false;
                    foreach (var hintsDevice in hintsDevicesToUpdate) {
                        // The break runs on the iteration after the match, which ends the search
                        // just as a break at the match would.
                        if (found) {
                            break;
                        }
                        if (wiaItem.Item2 == hintsDevice.LocalId) {
                            if (preMachineDevice || hintsDevice.Machine == machineUUID) {
                                found = true;
                            }
                        }
                    }
                    if (!found) {
                        devicesToAdd.Add(new HintsDevice {
                            LocalId = wiaItem.Item2, //wia
                            Name = wiaItem.Item1,
                            StatusFlag = "1",//online
                            TypeId = WiaTypeId,
                            Machine = machineUUID
                        });
                    }
                }
                //printers last
                foreach (var printer in printList) {
                    // Same rule as for scanners: a printer is new unless a record has its name and
                    // belongs to this machine, or preMachineDevice is set.
                    var found = false;
                    foreach (var hintsDevice in hintsDevicesToUpdate) {
                        if (found) {
                            break;
                        }
                        if (printer.Name == hintsDevice.LocalId) {
                            if (preMachineDevice || hintsDevice.Machine == machineUUID) {
                                found = true;
                            }
                        }
                    }
                    if (!found) {
                        // The server type comes from the printer kind: a ZEBRA printer gets
                        // ZebraTypeId and any other printer gets ReceiptTypeId.
                        var typeId = printer.PrinterType == Printer.PrinterTypes.ZEBRA ? ZebraTypeId : ReceiptTypeId;
                        devicesToAdd.Add(new HintsDevice {
                            LocalId = printer.Name, //ZEBRA
                            Name = printer.Name,
                            StatusFlag = "1",//online
                            TypeId = typeId,
                            Machine = machineUUID
                        });
                    }
                }
                networkManager.SendStatusUpdate(StatusLevel.INFO, "Updating Device List...");
                //cycle to post new devices. then get their remote IDS
                foreach (var device in devicesToAdd) {
                    var newDeviceString = await networkManager.PostNewDevice(device.LocalId, machineUUID, device.Name, device.TypeId, 1, 0);
                    var deviceJavascriptSerializer = new JavaScriptSerializer();
                    var newDeviceResultResponse = deviceJavascriptSerializer.Deserialize<dynamic>(newDeviceString);
                    var deviceString = newDeviceResultResponse["data"];
                    device.RemoteId = deviceString["id"];
                    var deviceRole = "UNKNOWN";
                    // For scanners the supported DPI values are queried and only logged; a failure
                    // there is logged and does not stop the device from being saved as FLAT_BED.
                    if (device.TypeId == WiaTypeId) {
                        //test get device capability
                        try {
                            var dpiResult = HardwareManager.Instance.GetSupportedDpiForFlatbedScanner(device.LocalId);
                            foreach (var supportDpi in dpiResult) {
                                Logger.debug("HardwareRequestManager:requestedDpi:" + supportDpi);
                            }
                        } catch (Exception e) {
                            Logger.debug("HardwareRequestManager.updateDevices Error " +
                                "getting DPI settings " +
                                "scanner: name" + device.Name +
                                "Device Machine:" + device.Machine);
                        }
                        deviceRole = "FLAT_BED";
                    } else if (device.TypeId == ReceiptTypeId) {
                        deviceRole = "RECEIPT";
                    } else if (device.TypeId == ZebraTypeId) {
                        deviceRole = "ZEBRA";
                    }
                    // The location is fetched again for every posted device and replaces the
                    // cached field, so later loop passes use the newest copy.
                    thisLocation = await networkManager.GetLocationDetails(locationName);
                    //save location with device
                    await networkManager.PostDeviceLocationSave(device.RemoteId, thisLocation.remoteId, thisLocation.remoteId, deviceRole, false);
                }
                networkManager.SendStatusUpdate(StatusLevel.SUCCESS, "Device list updated.");
            } catch (Exception e) {
                // Errors are reported rather than rethrown, so callers, including the
                // refresh-request path, do not get exceptions from the body of this method.
                Logger.error("HardwareRequestManager.updateDevices ERROR: " + e.Message + " " + e.StackTrace);
                networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error updating devices: " + e.Message);
            }
        }
        /// <summary>
        /// Stops the infinite loop
        /// </summary>
        public void StopInfiniteLoop() {
            // Only clears the flag; it neither cancels a pending server request nor waits for the
            // loop to end.
            infiniteLoop = false;
        }
        /// <summary>
        /// This method should be the only one called externally to begin a chain reaction off
        /// async methods which ends when the client manager is stopped
        /// </summary>
        /// <returns></returns>
        public async void StartInfiniteLoop() {
            // Being async void, the caller gets control back at the first await and cannot observe
            // completion or exceptions, so the loop catches everything inside itself. Each call
            // starts another loop that shares the same flag and fields.
            Logger.debug("HardwareRequestManager.InfiniteLoop: Infinite Loop Starting");
            infiniteLoop = true;
            await Task.Run(async () => {
                // Each pass runs in order: get the cached location, make sure device types and
                // devices are set up, wait for the next request, convert it, then carry it out.
                // Requests are therefore handled strictly one at a time.
                while (infiniteLoop) {
                    try {
                        if (networkManager != null) {
                            try {
                                // This local copy hides the field. If the server knows no such
                                // location it is null, the remoteId read below throws, and the
                                // general catch handles it.
                                Location thisLocation = await getThisLocation();//only search for location once, then its cahced
                                await checkAndPerformInitialUpdateDevices();//updates hardware device list to server, also looked at locally executed changes
                                string getRequestResult = await networkManager.GetRequestFromServerAsync(locationName);//threads blocks until get request comes back
                                // A FAIL or non-SUCCESS reply converts to null and FulfillRequest
                                // returns at once, so an empty poll just starts the next pass.
                                HardwareRequest request = await ConvertToHardwareRequest(thisLocation.remoteId, getRequestResult);//determines what hardware to use
                                await FulfillRequest(request);//thread blocks until task is complete
                            } catch (System.UriFormatException) {
                                await Task.Delay(TimeSpan.FromMilliseconds(1500));
                            } catch (System.Net.WebException) {
                                await Task.Delay(TimeSpan.FromMilliseconds(1500));
                            }
                        } else {
                            // With no network manager the loop only waits 500 ms and checks again.
                            await Task.Delay(TimeSpan.FromMilliseconds(500));
                        }
                    } catch (System.Threading.Tasks.TaskCanceledException tce) {
                        Logger.warn("HardwareRequestManager: Task Cancelled exception " + tce.Message + " " + tce.StackTrace);
                        await Task.Delay(TimeSpan.FromMilliseconds(1500));
                    } catch (Exception e) {
                        Logger.error("HardwareRequestManager: exception " + e.Message + " " + e.StackTrace);
                        if (networkManager != null && networkManager.GetNetworkStatus() != NetworkStatusType.Offline) {
                            networkManager.SendStatusUpdate(StatusLevel.ERROR, "General Error: " + e.Message);
                        }
                        await Task.Delay(TimeSpan.FromMilliseconds(1500));
                    }
                }
            });
        }
        /// <summary>
        /// Converts an http response object to hardware request object. 
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public async Task<HardwareRequest> ConvertToHardwareRequest(string thisLocationId, string response = "{\"resultCode\":\"FAIL\",\"resultReason\":\"HARDWARE_ACTIVITY_NOT_FOUND\",\"data\":null}\r\n") {
            // The default argument is itself a FAIL reply, so calling without a response gives
            // null. The prefix test skips deserializing failure replies, but it matches only that
            // exact spacing.
            if (string.IsNullOrEmpty(response) || response.StartsWith("{\"resultCode\":\"FAIL\",")) {
                return null;
            }
            var javascriptSerializer = new JavaScriptSerializer();
            var resultResponse = javascriptSerializer.Deserialize<dynamic>(response);
            //check for empty data
            if (resultResponse["resultCode"] != "SUCCESS") {
                return null;
            }
            var data = resultResponse["data"];
            var actionType = data["actionType"];
            var payload = data["payload"];

            // -1 marks that no DPI was sent, and scans then use 150. A sent value of 0 or more,
            // such as 300, is used as is.
            int requestedDpi = -1;

            // Each optional field is read in its own try, so a missing key or a value of the wrong
            // type leaves the default and does not stop the other fields from being read.
            try {
                requestedDpi = payload["requestedDpi"];
            } catch {
                Logger.debug("HardwareRequestManager: payloadRequestedDpi empty");
            }

            string customerId = null;
            // The customer id may come under typeID or typeId; the second key is tried only if the
            // first gives null.
            try {
                customerId = payload["typeID"];
            } catch {
                Logger.debug("HardwareRequestManager: payload typeID empty");
            }
            if (customerId == null) {
                try {
                    customerId = payload["typeId"];
                } catch {
                    Logger.debug("HardwareRequestManager: payload typeId empty");
                }
            }
            string detailName = null;
            string uploadType = null;
            try {
                var empty = payload["detailText"];//test if this value exists. part of PAGE_SCAN message
            } catch {
                //not a problem
            }

            try {
                detailName = payload["detailName"];
            } catch {
                //not a problem
            }
            try {
                uploadType = payload["type"];
            } catch {
                //not a problem
            }


            string contentType = null;
            string contentURL = null;
            string content = null;
            bool popDrawer = false;
            string deviceRole = null;
            try {
                contentType = payload["printContentType"];
            } catch {
                //not a problem
            }
            try {
                contentURL = payload["printContentURL"];
            } catch {
                //not a problem
            }
            try {
                content = payload["printContent"];
            } catch {
                //not a problem
            }
            // A missing or non-boolean printPopDrawer leaves popDrawer false.
            try {
                popDrawer = payload["printPopDrawer"];
            } catch {
                //not a problem
            }
            try {
                deviceRole = payload["printDeviceRole"];
            } catch {
                //no a problem
            }
            HardwareRequest.ActionTypes actionTypeEnum;
            // Matching ignores case through ToUpper, so page_scan selects PAGE_SCAN. An unknown
            // action gives null and the request is ignored.
            switch (actionType.ToUpper()) {
                case "PAGE_SCAN":
                    actionTypeEnum = HardwareRequest.ActionTypes.PAGE_SCAN;
                    break;
                case "PRINT_RECEIPT":
                    actionTypeEnum = HardwareRequest.ActionTypes.PRINT_RECEIPT;
                    break;
                case "PRINT_ZEBRA":
                    actionTypeEnum = HardwareRequest.ActionTypes.PRINT_ZEBRA;
                    break;
                case "AGENT_REFRESH_DEVICES":
                    actionTypeEnum = HardwareRequest.ActionTypes.AGENT_REFRESH_DEVICES;
                    break;
                default:
                    return null;
            }
            // The device is looked up for every action, including AGENT_REFRESH_DEVICES, which
            // ignores it. When nothing matches, the request is still built with a null device id.
            string deviceId = await findDeviceId(thisLocationId, actionTypeEnum, deviceRole);
            switch (actionTypeEnum) {
                case HardwareRequest.ActionTypes.PAGE_SCAN:
                    Logger.debug("HardwareRequestManager.ConvertToHardwareRequest PAGE_SCAN REQUEST RECEIVED: Location: " + thisLocationId + "  Message:" + response);
                    if (requestedDpi >= 0) {
                        return new ScannerRequest(deviceId, customerId, detailName, uploadType, requestedDpi);
                    } else {
                        return new ScannerRequest(deviceId, customerId, detailName, uploadType, 150);
                    }
                case HardwareRequest.ActionTypes.PRINT_RECEIPT:
                    Logger.debug("HardwareRequestManager.ConvertToHardwareRequest PRINT_RECEIPT REQUEST RECEIVED: Location: " + thisLocationId + "  Message:" + response);
                    // Only a printContentType of URL, in any case, uses printContentURL; any other
                    // or missing type prints printContent as HTML.
                    if (contentType != null && contentType.ToUpper() == "URL") {
                        return new PrintReceiptRequest(deviceId, PrintReceiptRequest.ContentTypes.URL, contentURL, popDrawer);
                    } else {
                        //webpage type.. default
                        var printRequest = new PrintReceiptRequest(deviceId, PrintReceiptRequest.ContentTypes.WEBPAGE, null, popDrawer);
                        printRequest.ContentHTML = content;
                        return printRequest;
                    }
                case HardwareRequest.ActionTypes.AGENT_REFRESH_DEVICES:
                    Logger.debug("HardwareRequestManager.ConvertToHardwareRequest AGENT_REFRESH_DEVICES REQUEST RECEIVED: Location: " + thisLocationId + "  Message:" + response);
                    return new AgentRefreshDevicesRequest();
                case HardwareRequest.ActionTypes.PRINT_ZEBRA:
                    Logger.debug("HardwareRequestManager.ConvertToHardwareRequest PRINT_ZEBRA REQUEST RECEIVED: Location: " + thisLocationId + "  Message:" + response);
                    // Label content arrives URL-encoded and is decoded before printing, so %20
                    // becomes a space. Null or empty content is passed on unchanged.
                    if (!String.IsNullOrEmpty(content)) {
                        content = WebUtility.UrlDecode(content);//if the content has a specific zebra command that has unusaual characters, it cancause bad print
                    }
                    return new PrintZebraRequest(deviceId, content, deviceRole);
            }
            return null; //catch all...should not get here
        }

        /// <summary>
        /// Picks the device for a request from the location's devices on the server. An entry
        /// qualifies when isPrimary is 1 and its typeId equals the type id for the action, and one
        /// whose deviceRole equals the requested role wins over the rest. The value returned is the
        /// entry's ip field, the local identifier FulfillRequest compares with scanner ids and
        /// printer names.
        /// </summary>
        private async Task<string> findDeviceId(string thisLocationId, HardwareRequest.ActionTypes actionType, string deviceRole) {
            //get device list from the server and target a device
            //for now we will choose the primary device of the correct type
            string deviceTypeId = null;
            // AGENT_REFRESH_DEVICES leaves deviceTypeId null, but the server call below still
            // runs.
            if (actionType == HardwareRequest.ActionTypes.PAGE_SCAN) {
                deviceTypeId = WiaTypeId;
            } else if (actionType == HardwareRequest.ActionTypes.PRINT_RECEIPT) {
                deviceTypeId = ReceiptTypeId;
            } else if (actionType == HardwareRequest.ActionTypes.PRINT_ZEBRA) {
                deviceTypeId = ZebraTypeId;
            }
            var javascriptSerializer = new JavaScriptSerializer();
            string locationDeviceResponse = await networkManager.GetLocationDeviceAsync(thisLocationId);
            var resultResponse = javascriptSerializer.Deserialize<dynamic>(locationDeviceResponse);
            var data = resultResponse["data"];
            var deviceList = data["devices"];
            string primaryDeviceIp = null;
            string rolePrimaryDeviceIp = null;
            foreach (var deviceEntry in deviceList) {
                var isPrimary = deviceEntry["isPrimary"];
                string remoteDeviceRole = null;
                try {
                    remoteDeviceRole = deviceEntry["deviceRole"];
                } catch {
                    //ignore
                }

                // Within each group the last qualifying entry wins. Example: primary receipt
                // entries A with role R and B with no role; asking for role R returns A, while
                // asking for no role returns whichever of the two is listed last.
                if (isPrimary == 1 && deviceEntry["typeId"] == deviceTypeId) {
                    if (!String.IsNullOrEmpty(deviceRole) && deviceRole == remoteDeviceRole) {
                        rolePrimaryDeviceIp = deviceEntry["ip"];
                    } else {
                        primaryDeviceIp = deviceEntry["ip"];
                    }
                }
            }
            string foundDevice = null;
            if (rolePrimaryDeviceIp != null) {
                // FOUND A ROLE DEVICE USE
                foundDevice = rolePrimaryDeviceIp;
                Logger.info("HardwareRequestManager.findDeviceId Device with role identified: role:"+ deviceRole + " driverId:" + foundDevice);
            } else {
                //else USE PRIMARY
                foundDevice = primaryDeviceIp;
            }
                // Null means no primary device of this type is listed at the location.
                if (foundDevice == null) {
                    //unable to find requested device
                    Logger.debug("HardwareRequestManager.findDeviceId  Requested Device Not Found: Location: " + thisLocationId);
                    return null;
                }
            return foundDevice;
        }
        /// <summary>
        /// This method fulfills the task 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private async Task FulfillRequest(HardwareRequest request) {
            //Lookup device
            //init appropriate object
            //complete the task
            //upload and responses
            if (request == null) {
                // Null covers failed polls, unknown actions and unsupported replies; nothing is
                // reported for them.
                return;
            }
            //depending on task type complete task
            if (request is ScannerRequest) {
                // Scanners are found by comparing each WIA scanner Id with the request's device
                // id. The loop does not stop at a match, so every scanner with that id is scanned
                // and uploaded.
                Logger.info("HardwareRequestManager.FulfillTask Scanner Request: " + request.DeviceId);
                networkManager.SendStatusUpdate(StatusLevel.INFO, "Scanning Starting...");
                string imgFilename = null;
                var list = WiaScannerManager.GetAllScanners(false);
                networkManager.SendStatusUpdate(StatusLevel.INFO, "Locating Scanner...");
                var found = false;
                foreach (var wiaScanner in list) {
                    if (wiaScanner.Id == request.DeviceId) {
                        found = true;
                        imgFilename = null;
                        networkManager.SendStatusUpdate(StatusLevel.INFO, "Scanning...");
                        try {
                            imgFilename = wiaScanner.Scan(WiaScanner.FORMAT_PNG, ((ScannerRequest)request).RequestedDpi, 1);
                        } catch (Exception e) {
                            networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error Scanning: " + e.Message);
                        }
                        // A scan exception leaves imgFilename null, so the error status is
                        // followed by the unable-to-upload status as well.
                        if (!string.IsNullOrEmpty(imgFilename)) {
                            networkManager.SendStatusUpdate(StatusLevel.INFO, "Scan Successful. Uploading Scanned Image...");
                            await networkManager.PostFullImageData(request.CustomerId, imgFilename, //Must Be full filepath
                                imgFilename,
                                request.DetailName, null, request.UploadType);
                            networkManager.SendStatusUpdate(StatusLevel.SUCCESS, "Scan complete.");
                        } else {
                            networkManager.SendStatusUpdate(StatusLevel.ERROR, "Unable to upload scan.");
                        }
                    }
                }
                if (!found) {
                    networkManager.SendStatusUpdate(StatusLevel.ERROR, "Selected scanner cannot be located. Check Hardware Agent Configuration.");
                }
            } else if (request is PrintZebraRequest) {
                networkManager.SendStatusUpdate(StatusLevel.INFO, "Printing Label Starting...");
                // Printers are refreshed and matched by name. An online match is printed once and
                // the search stops; an offline match only reports an error and the search goes on,
                // so a later printer with the same name can still print.
                var printerList = PrinterManager.RefreshPrinterList(false);
                var found = false;
                foreach (var printer in printerList) {
                    if (printer.Name == request.DeviceId) {
                        found = true;
                        Logger.info("HardwareRequestManager.FulfilRequest PrintZebraRequest: Printing to Device" + printer.Name);
                        if (printer.IsOnline) {
                            Logger.info("HardwareRequestManager.FulfilRequest PrintZebraRequest: Printing to Device" + printer.Name);
                            networkManager.SendStatusUpdate(StatusLevel.INFO, "Printing Label...");
                            try {
                                //mandatory sleep because if I add a large temp dict, the print line is swallowed
                                Logger.info("HardwareRequestManager.FulfilRequest PrintZebraRequest: Before sleep for zebra print spool compatability");
                                System.Threading.Thread.Sleep(500);
                                Logger.info("HardwareRequestManager.FulfilRequest PrintZebraRequest:  After sleep for zebra print spool compatability");
                                // PrintRaw's boolean result chooses between the success and error
                                // status; an exception while printing is reported with its message
                                // instead.
                                if (printer.PrintRaw(((PrintZebraRequest)request).ContentZPL)) {
                                    networkManager.SendStatusUpdate(StatusLevel.SUCCESS, "Label printed.");
                                } else {
                                    networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error Printing Label.");
                                }
                            } catch (Exception e) {
                                Logger.error("HardwareRequestManager.FulfilRequest PrintZebraRequest: " + e.Message + " " + e.StackTrace);
                                networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error Printing Label: " + e.Message);
                            }
                            break;
                        } else {
                            networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error Offline. Check Printer.");
                            Logger.error("HardwareRequestManager.FulfilRequest PrintZebraRequest: " + printer.Name + " is Offline unable to print. Print Job not queued.");
                        }
                    }
                }
                if (!found) {
                    Logger.error("HardwareRequestManager.FulfilRequest PrintLabelRequest: Selected label printer cannot be located. Check Hardware Agent Configuration:" + request.DeviceId);
                    networkManager.SendStatusUpdate(StatusLevel.ERROR, "Selected label printer cannot be located. Check Hardware Agent Configuration.");
                }
            } else if (request is PrintReceiptRequest) {
                networkManager.SendStatusUpdate(StatusLevel.INFO, "Printing Receipt Starting...");
                // Same flow as label printing, but the whole receipt request, with its content
                // type, URL or HTML, and drawer flag, is handed to the printer.
                var printerList = PrinterManager.RefreshPrinterList(false);
                var found = false;
                foreach (var printer in printerList) {
                    if (printer.Name == request.DeviceId) {
                        found = true;
                        if (printer.IsOnline) {
                            networkManager.SendStatusUpdate(StatusLevel.INFO, "Printing Receipt...");
                            try {
                                if (printer.PrintReceiptPrinterRequest(((PrintReceiptRequest)request))) {
                                    networkManager.SendStatusUpdate(StatusLevel.SUCCESS, "Receipt printed.");
                                } else {
                                    networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error Printing Receipt.");
                                }
                            } catch (Exception e) {
                                Logger.error("HardwareRequestManager.FulfilRequest PrintReceiptRequest: " + e.Message + " " + e.StackTrace);
                                networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error Printing Receipt: " + e.Message);
                            }
                            break;
                        } else {
                            Logger.error("HardwareRequestManager.FulfilRequest PrintReceiptRequest: " + printer.Name + " is Offline unable to print. Print Job not queued.");
                            networkManager.SendStatusUpdate(StatusLevel.ERROR, "Error Printing Receipt: " + printer.Name + " is Offline unable to print. Print Job not queued.");
                        }
                    }
                }
                if (!found) {
                    Logger.error("HardwareRequestManager.FulfilRequest PrintReceiptRequest: Selected receipt printer cannot be located." +
                        "Check Hardware Agent Configuration:" + request.DeviceId);
                    networkManager.SendStatusUpdate(StatusLevel.ERROR, "Selected receipt printer cannot be located. Check Hardware Agent Configuration.");
                }
            } else if (request is AgentRefreshDevicesRequest) {
                // Awaited, so that no other update pass starts while this one runs
                await UpdateDevices();
            } else {
                // Reached only for a HardwareRequest subtype that none of the branches above
                // handle.
                networkManager.SendStatusUpdate(StatusLevel.ERROR, "Unsupported Request Received...");
            }
        }
        /// <summary>
        /// Reads the whole file into memory and encodes it; a missing file makes File.ReadAllBytes
        /// throw.
        /// </summary>
        public string ConvertToBase64(String filepath) {
            //convert to string then send to string
            Byte[] bytes = File.ReadAllBytes(filepath);
            return ConvertToBase64(bytes);
        }
        /// <summary>
        /// The image is encoded as PNG whatever its source format, and the stream's bytes are then
        /// turned into Base64.
        /// </summary>
        public string ConvertToBase64(Image img) {
            using (MemoryStream m = new MemoryStream()) {
                img.Save(m, ImageFormat.Png);
                return ConvertToBase64(m.ToArray());
            }
        }
        public string ConvertToBase64(byte[] bytes) {
            // Standard Base64: each 3 bytes become 4 characters, so bytes 1, 2, 3 give AQID, with
            // = padding when the length is not a multiple of 3.
            return Convert.ToBase64String(bytes);
        }
    }
}
