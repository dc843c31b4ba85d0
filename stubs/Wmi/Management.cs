// Stand-in for Windows Management Instrumentation (System.Management), which only Windows has.
// It answers the two WMI classes the agent asks for from this machine's files:
// Win32_Printer from $DEVICES_DIR/printers/<printer name>/ (driver, offline, papers) and
// Win32_ComputerSystemProduct from /etc/machine-id. Every other class has no rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path and options are ignored in this stub, so every scope reads this machine, unlike
        /// System.Management, which connects to the namespace and host the path names.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        /// <summary>
        /// Only this machine is served, so there is nothing to connect to.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public string QueryString { get; private set; }

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
            {
                // A missing property throws ArgumentException in this stub, where
                // System.Management throws a ManagementException.
                throw new ArgumentException("Not found: " + propertyName);
            }
            return value;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> rows;

        public ManagementObjectCollection(List<ManagementObject> rows)
        {
            this.rows = rows;
        }

        public IEnumerator GetEnumerator()
        {
            return rows.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string query) : this(null, new ObjectQuery(query))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only the class name after FROM is read; a WHERE clause or a property list is ignored
            // here, unlike WMI, which filters and trims the rows by them.
            Match match = Regex.Match(query.QueryString, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            string className = match.Groups[1].Value;
            if (className.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(Printers());
            }
            if (className.Equals("Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(new List<ManagementObject> { ComputerSystemProduct() });
            }
            return new ManagementObjectCollection(new List<ManagementObject>());
        }

        private static List<ManagementObject> Printers()
        {
            var rows = new List<ManagementObject>();
            string devicesDir = Environment.GetEnvironmentVariable("DEVICES_DIR");
            string printersDir = string.IsNullOrEmpty(devicesDir) ? null : Path.Combine(devicesDir, "printers");
            if (printersDir == null || !Directory.Exists(printersDir))
            {
                return rows;
            }
            foreach (string folder in Directory.GetDirectories(printersDir).OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(folder);
                string driverFile = Path.Combine(folder, "driver");
                string papersFile = Path.Combine(folder, "papers");
                rows.Add(new ManagementObject(new Dictionary<string, object>
                {
                    { "Name", name },
                    { "DeviceID", name },
                    { "DriverName", File.Exists(driverFile) ? File.ReadAllText(driverFile).Trim() : "" },
                    { "WorkOffline", File.Exists(Path.Combine(folder, "offline")) },
                    { "Status", "OK" },
                    { "PrinterPaperNames", File.Exists(papersFile) ? File.ReadAllLines(papersFile).Where(l => l.Trim() != "").ToArray() : new string[0] }
                }));
            }
            return rows;
        }

        private static ManagementObject ComputerSystemProduct()
        {
            string id = File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant();
            string uuid = id.Substring(0, 8) + "-" + id.Substring(8, 4) + "-" + id.Substring(12, 4) + "-" + id.Substring(16, 4) + "-" + id.Substring(20, 12);
            return new ManagementObject(new Dictionary<string, object> { { "UUID", uuid } });
        }
    }
}

namespace System.Management.Instrumentation
{
    /// <summary>
    /// Holds the namespace open, so that a <c>using System.Management.Instrumentation;</c> compiles.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
