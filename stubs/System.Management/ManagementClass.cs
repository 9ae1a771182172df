// Stand-in for System.Management's ManagementClass (a WMI class and its instances), answered by WmiData.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementClass : ManagementObject
    {
        private readonly string className;

        // The path is a class name, optionally preceded by a namespace ("root\cimv2:Win32_BIOS").
        public ManagementClass(string path) : base(Enumerable.Empty<PropertyData>(), new Dictionary<string, string[]>())
        {
            this.className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(WmiData.Instances(this.className).ToList());
        }
    }
}
