/*
 * Connects to one WIA device by ID and scans a single page into a temporary image file. The
 * constructor opens the device. SupportedResolutions probes on first use which dpi values the
 * first item accepts, and caches the result. Scan reads the document handling status to choose the
 * feeder or flatbed, snaps the requested dpi through snapDPI, applies the settings to the item,
 * transfers the image in the requested format and saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WIA;


/* https://msdn.microsoft.com/en-us/library/windows/desktop/ms630503(v=vs.85).aspx */
/* https://msdn.microsoft.com/en-us/library/windows/desktop/ms630400(v=vs.85).aspx */
/*
WIA_DPS_DOCUMENT_\HANDLING_SELECT
The Document Handling Select property indicates the document handling selection option of the device’s document feeder.

Valid Access
READ_WRITE

Value type
Long

Valid values
FEEDER| FLATBED| DUPLEX| FRONT_FIRST| BACK_FIRST| FRONT_ONLY| BACK_ONLY| NEXT_PAGE| PREFEED| AUTO_ADVANCE|
*/

namespace IxleLix
{
    public partial class WiaScanner
    {
        public string Name { get; private set; }
        private string Description { get; set; }
        public string Id { get; private set; }
        public const string FORMAT_PNG = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        public const string FORMAT_JPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        public const string FORMAT_BMP = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
        public const string FORMAT_GIF = "{B96B3CB0-0728-11D3-9D7B-0000F81EF32E}";


        /// <summary>
        /// Each base adds 1024 to the previous one. DPA is 1026, DPC is 2050 and DPS is 3074, so
        /// the status ID is 3087 and the select ID is 3088.
        /// </summary>
        private class WIA_PROPERTIES
        {
            public const uint WIA_RESERVED_FOR_NEW_PROPS = 1024;
            public const uint WIA_DIP_FIRST = 2;
            public const uint WIA_DPA_FIRST = WIA_RESERVED_FOR_NEW_PROPS + WIA_DIP_FIRST;
            public const uint WIA_DPC_FIRST = WIA_RESERVED_FOR_NEW_PROPS + WIA_DPA_FIRST;
            public const uint WIA_DPS_FIRST = WIA_RESERVED_FOR_NEW_PROPS + WIA_DPC_FIRST;
            public const uint WIA_DPS_DOCUMENT_HANDLING_STATUS = WIA_DPS_FIRST + 13;
            public const uint WIA_DPS_DOCUMENT_HANDLING_SELECT = WIA_DPS_FIRST + 14;
        }

        /// <summary>
        /// These are bit flags. Scan only ever writes one of the two values, never a combination.
        /// </summary>
        private class WIA_DPS_DOCUMENT_HANDLING_SELECT
        {
            public const uint FEEDER = 0x00000001;
            public const uint FLATBED = 0x00000002;
        }
        private class WIA_DPS_DOCUMENT_HANDLING_STATUS
        {
            public const uint FEED_READY = 0x00000001;
        }




        /// <summary>
        /// Set only in the constructor, which throws if no connection is made, so it is non-null on
        /// any constructed instance.
        /// </summary>
        private WIA.Device _device;

        private List<int> supportedResolutions { get; set; }

        /// <summary>
        /// Tries 13 values, 0 through 600 in steps of 50. Each one the device accepts without
        /// throwing is kept. The probe leaves the item set to the last accepted dpi with color mode
        /// 1. Even an empty result is cached, so the probe runs once per instance.
        /// </summary>
        public List<int> SupportedResolutions
        {
            get
            {
                if (supportedResolutions != null)
                    return supportedResolutions;
                supportedResolutions = new List<int>();
                var item = _device.Items[1];
                Logger.debug("WiaSanner: find resolutions ");
                for (int dpi = 0; dpi < 650; dpi += 50)
                {
                    try
                    {
                        AdjustScannerSettings(item, dpi, 1);
                        supportedResolutions.Add(dpi);
                    }
                    catch
                    {

                    }
                }

                return supportedResolutions;
            }
        }

        /// <summary>
        /// Connects to the first device whose ID matches and that connects without throwing. A
        /// failed connect is logged and the loop moves on. If nothing connects, it throws "WIA
        /// Scanner Not Found".
        /// </summary>
        public WiaScanner(string name, string desc, string id)
        {
            Name = name;
            Description = desc;
            Id = id;

            Logger.debug("WiaScanner:  name:" + name + " desc:" + desc + " Id:" + id);

            WIA.DeviceManager manager = new WIA.DeviceManager();
            Logger.debug("WiaScanner:  WIA.DeviceManager devices received");
            // Get the scanner we want from the collection
            foreach (WIA.DeviceInfo info in manager.DeviceInfos)
            {
                if (info.DeviceID == Id)

                {
                    Logger.debug("WiaScanner: Device Before Connect: name:" + name + " desc:" + desc + " Id:" + id);
                    try
                    {
                        _device = info.Connect();
                        break;
                    }
                    catch(Exception ex)
                    {
                        Logger.debug("WiaSanner: error while try to connect to a device: "+ ex.Message + " "+ex.StackTrace);
                    }
                }
            }
            if (_device == null)
            {
                throw (new Exception("WIA Scanner Not Found"));
            }
        }

        /// <summary>
        /// The first two property IDs receive the same dpi, and the third receives colorMode. A
        /// value the device refuses throws, and any properties set before it stay changed.
        /// </summary>
        public static void AdjustScannerSettings(WIA.IItem scannnerItem, int scanDpi, int colorMode)
        {
            SetWIAProperty(scannnerItem.Properties, "6147", scanDpi);
            SetWIAProperty(scannnerItem.Properties, "6148", scanDpi);
            SetWIAProperty(scannnerItem.Properties, "6146", colorMode);
        }

        /// <summary>
        /// Sets one property. The device's refusal of a value is thrown to the caller.
        /// </summary>
        public static void SetWIAProperty(WIA.IProperties properties, object propName, object propValue)
        {
            WIA.Property property = properties.get_Item(ref propName);
            property.set_Value(ref propValue);
        }

        /// <summary>
        /// Scans one page from the feeder when it is ready, else from the flatbed, at the supported
        /// dpi nearest the request. Returns the full path of the image saved in the temp folder.
        /// </summary>
        public string Scan(string imageFormat, int dpi, int colorMode)
        {
            // WIA properties are looked up by their numeric ID written as a decimal string, here
            // "3087".
            object handlingStatus = WIA_PROPERTIES.WIA_DPS_DOCUMENT_HANDLING_STATUS.ToString();
            uint status = Convert.ToUInt32(_device.Properties.get_Item(ref handlingStatus).get_Value());
            // When the feed-ready bit is set, FEEDER (1) is selected, otherwise FLATBED (2). For
            // example, a status of 3 has bit 1 set, so the feeder is used.
            uint handling = (status & WIA_DPS_DOCUMENT_HANDLING_STATUS.FEED_READY) != 0 ? WIA_DPS_DOCUMENT_HANDLING_SELECT.FEEDER : WIA_DPS_DOCUMENT_HANDLING_SELECT.FLATBED;
            SetWIAProperty(_device.Properties, WIA_PROPERTIES.WIA_DPS_DOCUMENT_HANDLING_SELECT.ToString(), (int)handling);
            var item = _device.Items[1];
            AdjustScannerSettings(item, snapDPI(dpi), colorMode);
            WIA.ImageFile image = (WIA.ImageFile)item.Transfer(imageFormat);
            // A GUID name avoids clashes between scans. Nothing here deletes the file, so the
            // caller owns it.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "." + image.FileExtension);
            Logger.debug("WiaScanner.Scan dpi:" + dpi + " saving:" + path);
            image.SaveFile(path);
            return path;
        }

        /// <summary>
        /// Returns the requested dpi if it is supported, otherwise the largest supported value
        /// below it. If none lies below, it returns the smallest supported value, but no higher
        /// than 300. With {100, 200, 300, 600}: 250 gives 200, 700 gives 600 and 50 gives 100. With
        /// an empty list, 300 is returned.
        /// </summary>
        private int snapDPI(int requestedDpi)
        {
            int minDpi = 300;
            int greaterDpi = 0;
            int distance = Int32.MaxValue;
            foreach (int dpi in SupportedResolutions)
            {
                if (requestedDpi == dpi)
                    return requestedDpi;
                if (dpi < minDpi)
                    minDpi = dpi;
                int r = requestedDpi - dpi;
                if (r > 0 && r < distance)
                {
                    distance = r;
                    greaterDpi = dpi;
                }
            }
            // greaterDpi stays 0 when no supported value is below the request. A supported 0 also
            // leaves it at 0, and minDpi is then 0 as well, so both paths agree.
            if (greaterDpi == 0)
                return minDpi;
            return greaterDpi;


        }


    }
}
