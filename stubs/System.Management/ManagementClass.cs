// Stand-in for System.Management (WMI) on Linux, where Mono throws NotImplementedException for it.
// It knows one WMI class, Win32_ComputerSystemProduct, whose "uuid" is the machine's SMBIOS product
// UUID that Linux shows in /sys/class/dmi/id/product_uuid; where that cannot be read (containers,
// no rights) the class has no instance. Any other class is refused with ManagementException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            if (!string.Equals(path, "Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Not found: " + path);
            }
            try
            {
                string uuid = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
                instances.Add(new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "UUID", uuid.ToUpperInvariant() } }));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly IDictionary<string, object> properties;

        internal ManagementObject(IDictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return value;
            }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
