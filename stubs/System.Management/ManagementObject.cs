// Stand-in for System.Management's ManagementBaseObject, ManagementObject, PropertyDataCollection, PropertyData and ManagementException (one WMI instance and its properties).
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject : Component
    {
        internal ManagementBaseObject(IEnumerable<PropertyData> properties)
        {
            this.Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] => this.Properties[propertyName].Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly IDictionary<string, string[]> methods;

        internal ManagementObject(IEnumerable<PropertyData> properties, IDictionary<string, string[]> methods) : base(properties)
        {
            this.methods = methods;
        }

        // The instance is already complete; WMI would refresh it here.
        public void Get()
        {
        }

        // Fills the method's out parameters into args, as WMI does, and returns 0 (success).
        public object InvokeMethod(string methodName, object[] args)
        {
            if (!this.methods.TryGetValue(methodName, out var outs))
            {
                throw new ManagementException("Invalid method");
            }

            Array.Copy(outs, args, Math.Min(outs.Length, args?.Length ?? 0));
            // Every call here reports success, whatever was copied into args; the real
            // InvokeMethod returns the ReturnValue that the WMI method itself gives.
            return 0u;
        }

        internal ManagementObject Select(IEnumerable<string> propertyNames)
        {
            return new ManagementObject(propertyNames.Select(name => this.Properties[name]), this.methods);
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(IEnumerable<PropertyData> properties)
        {
            this.properties = properties.ToList();
        }

        // WMI property names are not case-sensitive; an unknown name throws as in WMI.
        public PropertyData this[string propertyName] =>
            this.properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ManagementException("Not found");

        public IEnumerator<PropertyData> GetEnumerator() => this.properties.GetEnumerator();

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
