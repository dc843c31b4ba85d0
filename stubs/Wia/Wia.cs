// Stand-in for Windows Image Acquisition (the WIA COM library), which only Windows has.
// Each folder $DEVICES_DIR/scanners/<device id>/ is one flatbed scanner; its file "name" holds the
// scanner's name. A scanner takes the resolutions 75, 100, 150, 200, 300 and 600 and the intents
// 1, 2 and 4, and refuses any other value; a transfer gives a blank white page of 8.5 x 11 inches
// at the resolution that is set.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace WIA
{
    public enum WiaDeviceType
    {
        ScannerDeviceType = 1
    }

    public class DeviceManager
    {
        /// <summary>
        /// This stub returns a List indexed from 0, unlike the WIA DeviceInfos collection, which is
        /// indexed from 1.
        /// </summary>
        public List<DeviceInfo> DeviceInfos
        {
            get
            {
                string devicesDir = Environment.GetEnvironmentVariable("DEVICES_DIR");
                string scannersDir = string.IsNullOrEmpty(devicesDir) ? null : Path.Combine(devicesDir, "scanners");
                if (scannersDir == null || !Directory.Exists(scannersDir))
                {
                    return new List<DeviceInfo>();
                }
                return Directory.GetDirectories(scannersDir).OrderBy(f => f, StringComparer.Ordinal).Select(f => new DeviceInfo(f)).ToList();
            }
        }
    }

    public class DeviceInfo
    {
        public string DeviceID { get; private set; }
        public WiaDeviceType Type { get; private set; }
        public Properties Properties { get; private set; }

        public DeviceInfo(string folder)
        {
            DeviceID = Path.GetFileName(folder);
            Type = WiaDeviceType.ScannerDeviceType;
            string nameFile = Path.Combine(folder, "name");
            Properties = new Properties();
            Properties.Add("Name", new Property(File.Exists(nameFile) ? File.ReadAllText(nameFile).Trim() : DeviceID));
            Properties.Add("Description", new Property("Flatbed scanner"));
        }

        public Device Connect()
        {
            return new Device();
        }
    }

    public class Device
    {
        public const int FLATBED = 2;

        public Properties Properties { get; private set; }
        public Items Items { get; private set; }

        public Device()
        {
            Properties = new Properties();
            // Document handling status (no feeder ready) and select.
            Properties.Add("3087", new Property(0));
            Properties.Add("3088", new Property(FLATBED, 1, FLATBED));
            Items = new Items(new Item());
        }
    }

    /// <summary>
    /// A device's items, numbered from 1 as in WIA.
    /// </summary>
    public class Items
    {
        private readonly List<Item> items;

        public Items(params Item[] items)
        {
            this.items = items.ToList();
        }

        public Item this[int index]
        {
            get { return items[index - 1]; }
        }
    }

    public interface IItem
    {
        Properties Properties { get; }
        object Transfer(string FormatID);
    }

    public class Item : IItem
    {
        private static readonly Dictionary<string, ImageFormat> Formats = new Dictionary<string, ImageFormat>(StringComparer.OrdinalIgnoreCase)
        {
            { "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}", ImageFormat.Png },
            { "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}", ImageFormat.Jpeg },
            { "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}", ImageFormat.Bmp },
            { "{B96B3CB0-0728-11D3-9D7B-0000F81EF32E}", ImageFormat.Gif }
        };

        public Properties Properties { get; private set; }

        public Item()
        {
            Properties = new Properties();
            // Current intent, horizontal and vertical resolution.
            Properties.Add("6146", new Property(1, 1, 2, 4));
            Properties.Add("6147", new Property(150, 75, 100, 150, 200, 300, 600));
            Properties.Add("6148", new Property(150, 75, 100, 150, 200, 300, 600));
        }

        public object Transfer(string FormatID)
        {
            ImageFormat format;
            if (FormatID == null || !Formats.TryGetValue(FormatID, out format))
            {
                throw new ArgumentException("Unsupported format: " + FormatID);
            }
            object key = "6147";
            int xDpi = Convert.ToInt32(Properties.get_Item(ref key).get_Value());
            key = "6148";
            int yDpi = Convert.ToInt32(Properties.get_Item(ref key).get_Value());
            var page = new Bitmap((int)(8.5 * xDpi), 11 * yDpi);
            page.SetResolution(xDpi, yDpi);
            using (Graphics graphics = Graphics.FromImage(page))
            {
                graphics.Clear(Color.White);
            }
            return new ImageFile(page, format);
        }
    }

    public interface IProperties
    {
        Property get_Item(ref object Index);
    }

    public class Properties : IProperties
    {
        private readonly Dictionary<string, Property> properties = new Dictionary<string, Property>();

        public void Add(string key, Property property)
        {
            properties.Add(key, property);
        }

        public Property get_Item(ref object Index)
        {
            Property property;
            if (!properties.TryGetValue(Convert.ToString(Index), out property))
            {
                // An unknown property throws ArgumentException in this stub, whereas WIA throws a
                // COMException.
                throw new ArgumentException("No such property: " + Index);
            }
            return property;
        }
    }

    public class Property
    {
        private object value;
        private readonly int[] validValues;

        /// <summary>
        /// With validValues, setting any other value throws, as a device refuses it.
        /// </summary>
        public Property(object value, params int[] validValues)
        {
            this.value = value;
            this.validValues = validValues.Length == 0 ? null : validValues;
        }

        public object get_Value()
        {
            return value;
        }

        public void set_Value(ref object Value)
        {
            if (validValues != null && !validValues.Contains(Convert.ToInt32(Value)))
            {
                // A value outside the allowed list throws ArgumentException here, whereas WIA
                // throws a COMException.
                throw new ArgumentException("Value out of range: " + Value);
            }
            value = Value;
        }
    }

    public class ImageFile
    {
        private readonly Bitmap page;
        private readonly ImageFormat format;

        public ImageFile(Bitmap page, ImageFormat format)
        {
            this.page = page;
            this.format = format;
        }

        public string FileExtension
        {
            get { return format.Equals(ImageFormat.Jpeg) ? "jpg" : format.ToString().ToLowerInvariant(); }
        }

        public void SaveFile(string Filename)
        {
            // Bitmap.Save overwrites an existing file, unlike WIA's ImageFile.SaveFile, which
            // throws when the file already exists.
            page.Save(Filename, format);
        }
    }
}
