// Stand-in for the WMI service behind System.Management: answers WQL "SELECT props FROM class [WHERE prop = 'value' [AND ...]]" from wmi.xml beside this assembly.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal static class WmiData
    {
        private const string MachineIdFile = "/etc/machine-id";

        private static readonly Lazy<XElement> Root = new Lazy<XElement>(() =>
            XElement.Load(Path.Combine(Path.GetDirectoryName(new Uri(typeof(WmiData).Assembly.CodeBase).LocalPath), "wmi.xml")));

        internal static ManagementObjectCollection Query(string wql)
        {
            // Only SELECT is understood, and WHERE only as name = 'value' tests joined by AND and
            // compared as text ignoring case, whereas real WMI parses the full WQL grammar.
            var match = Regex.Match(wql ?? string.Empty, @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var props = match.Groups["props"].Value.Trim() == "*" ? null : match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToList();
            var conditions = match.Groups["where"].Success
                ? Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase).Select(c => c.Split(new[] { '=' }, 2)).ToList()
                : new List<string[]>();

            return new ManagementObjectCollection(Instances(match.Groups["cls"].Value)
                .Where(o => conditions.All(c => string.Equals(Convert.ToString(o[c[0].Trim()], CultureInfo.InvariantCulture), c[1].Trim().Trim('\'', '"'), StringComparison.OrdinalIgnoreCase)))
                .Select(o => props == null ? o : o.Select(props))
                .ToList());
        }

        internal static IEnumerable<ManagementObject> Instances(string className)
        {
            var wmiClass = Root.Value.Elements("class").FirstOrDefault(c => string.Equals((string)c.Attribute("name"), className, StringComparison.OrdinalIgnoreCase));
            if (wmiClass == null)
            {
                throw new ManagementException("Invalid class");
            }

            return wmiClass.Elements("instance").Select(i => new ManagementObject(
                i.Elements("property").Select(p => new PropertyData((string)p.Attribute("name"), Value(p))),
                i.Elements("method").ToDictionary(m => (string)m.Attribute("name"), m => m.Elements("out").Select(o => o.Value).ToArray(), StringComparer.OrdinalIgnoreCase)));
        }

        // A property may be computed from this machine; when that fails, the written value stands.
        private static object Value(XElement property)
        {
            var text = property.Value;
            try
            {
                switch ((string)property.Attribute("computed"))
                {
                    case "MachineName":
                        text = Environment.MachineName.ToUpperInvariant();
                        break;
                    case "MachineId":
                        text = new Guid(File.ReadAllText(MachineIdFile).Trim()).ToString().ToUpperInvariant();
                        break;
                    case "MachineIdDate":
                        var date = File.GetLastWriteTime(MachineIdFile);
                        var offset = (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
                        text = date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
                        break;
                }
            }
            catch (Exception)
            {
            }

            switch ((string)property.Attribute("type"))
            {
                case "uint16": return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "uint32": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "uint64": return ulong.Parse(text, CultureInfo.InvariantCulture);
                case "boolean": return bool.Parse(text);
                default: return text;
            }
        }
    }
}
