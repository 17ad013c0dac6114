// Stand-in for WMI's Win32_SerialPort search (System.Management), which Mono does not have.
// It lists the serial ports attached at the moment of Get(): each attached port is a file in
// /tmp/Win32_SerialPort, named by its DeviceID and holding its Caption, which the UPS device
// stand-in (stubs/UpsDevice) writes when it starts and deletes when it ends.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    class ManagementObjectSearcher : IDisposable
    {
        public const string PortFolder = "/tmp/Win32_SerialPort";
        string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementBaseObject>();
            if (queryString.EndsWith("FROM Win32_SerialPort", StringComparison.OrdinalIgnoreCase) && Directory.Exists(PortFolder))
            {
                foreach (string file in Directory.GetFiles(PortFolder).OrderBy(f => f))
                {
                    found.Add(new ManagementBaseObject(Path.GetFileName(file), File.ReadAllText(file)));
                }
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    class ManagementObjectCollection : IEnumerable
    {
        List<ManagementBaseObject> objects;

        public ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    class ManagementBaseObject
    {
        Dictionary<string, object> properties = new Dictionary<string, object>();

        public ManagementBaseObject(string deviceId, string caption)
        {
            properties["DeviceID"] = deviceId;
            properties["Caption"] = caption;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
