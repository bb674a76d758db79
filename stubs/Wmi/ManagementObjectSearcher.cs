// Stand-in for System.Management (WMI), which throws NotImplementedException under Mono.
// Only what EurekaLicenseUtility calls: Win32_PhysicalMedia is answered from this machine's disks
// under /sys/block; any other class has no objects.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private Dictionary<string, object> mProperties = new Dictionary<string, object>();

        public object this[string name]
        {
            // A property that was never set gives null here, unlike System.Management, which
            // throws ManagementException.
            get { return mProperties.ContainsKey(name) ? mProperties[name] : null; }
            set { mProperties[name] = value; }
        }
    }

    public class ManagementObjectSearcher
    {
        private string mClassName;

        public ManagementObjectSearcher(string query)
        {
            string[] words = query.Trim().Split(' ');
            // Only the query's last word becomes the class name, so a trailing WHERE clause breaks
            // the match, unlike WMI, which parses full WQL.
            mClassName = words[words.Length - 1];
        }

        public List<ManagementObject> Get()
        {
            List<ManagementObject> result = new List<ManagementObject>();
            if (mClassName != "Win32_PhysicalMedia" || !Directory.Exists("/sys/block"))
            {
                return result;
            }
            foreach (string disk in Directory.GetDirectories("/sys/block"))
            {
                string device = Path.Combine(disk, "device");
                if (!Directory.Exists(device))
                {
                    continue;
                }
                ManagementObject media = new ManagementObject();
                string rotational = Path.Combine(disk, "queue/rotational");
                if (File.Exists(rotational) && File.ReadAllText(rotational).Trim() == "0")
                {
                    media["MediaType"] = "SSD";
                }
                string serial = Path.Combine(device, "serial");
                if (File.Exists(serial))
                {
                    media["SerialNumber"] = File.ReadAllText(serial).Trim();
                }
                result.Add(media);
            }
            return result;
        }
    }
}
