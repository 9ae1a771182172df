// Stand-in for System.Management's ManagementObjectSearcher, ObjectQuery and SelectQuery (WMI queries), answered by WmiData.
using System.ComponentModel;

namespace System.Management
{
    public class ManagementObjectSearcher : Component
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        // Only the root\cimv2 namespace is described, so the scope is not used.
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString)
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(query.QueryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return WmiData.Query(this.queryString);
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            this.QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString)
        {
        }
    }
}
