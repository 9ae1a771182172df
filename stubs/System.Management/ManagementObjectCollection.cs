// Stand-in for System.Management's ManagementObjectCollection (the instances a WMI query returns).
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        // As in WMI, the items are typed ManagementBaseObject.
        public IEnumerator<ManagementBaseObject> GetEnumerator() => this.objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public void Dispose()
        {
        }
    }
}
