// Stand-in for Windows' System.Management (WMI) off Windows: answers the one query DeviceModel
// makes, "SELECT * FROM Win32_PnPEntity", with the PnP entities that the charger stand-ins
// (stubs/charger.py --announce) write as *.pnp files in the working directory: the DeviceID on
// the first line, the Name on the second.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string QueryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            QueryString = queryString;
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            if (!QueryString.Contains("Win32_PnPEntity"))
            {
                return Enumerable.Empty<ManagementBaseObject>();
            }
            return Directory.GetFiles(Environment.CurrentDirectory, "*.pnp").OrderBy(f => f)
                .Select(f => File.ReadAllLines(f))
                .Where(lines => lines.Length >= 2)
                .Select(lines => new ManagementBaseObject(lines[0], lines[1]))
                .ToList();
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal ManagementBaseObject(string deviceId, string name)
        {
            Properties["DeviceID"] = deviceId;
            Properties["Name"] = name;
        }

        public object this[string propertyName]
        {
            get { return Properties.TryGetValue(propertyName, out object value) ? value : null; }
        }
    }
}
