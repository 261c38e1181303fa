// Stand-in for WMI (System.Management), which is Windows' and throws NotImplementedException
// under Mono. It holds only what DeviceIdChecker.BuildDeviceData calls, and answers one query:
// the machine's product UUID, read from /sys/class/dmi/id/product_uuid, else /etc/machine-id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ManagementScope
    {
        /// <summary>
        /// The path and options are ignored and Connect does nothing here. The real ManagementScope
        /// connects to the named WMI namespace.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        public ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string ProductUuidQuery = "SELECT UUID FROM Win32_ComputerSystemProduct";

        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Real WMI runs any WQL query against the scope. This stub ignores the scope, answers only
        /// the product UUID query (compared case-insensitively) and throws NotSupportedException
        /// for any other query.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!string.Equals(query.QueryString, ProductUuidQuery, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"Query not supported: {query.QueryString}");
            }
            Dictionary<string, object> properties = new Dictionary<string, object> { { "UUID", ReadProductUuid() } };
            return new ManagementObjectCollection(new List<ManagementObject> { new ManagementObject(properties) });
        }

        public void Dispose()
        {
        }

        private static string ReadProductUuid()
        {
            try
            {
                return File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim().ToUpperInvariant();
            }
            catch (Exception)
            {
                return Guid.Parse(File.ReadAllText("/etc/machine-id").Trim()).ToString().ToUpperInvariant();
            }
        }
    }
}
