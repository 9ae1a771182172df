// Stand-in for System.Management's ManagementDateTimeConverter (WMI DMTF date text "yyyyMMddHHmmss.ffffff+UUU").
using System.Globalization;

namespace System.Management
{
    public sealed class ManagementDateTimeConverter
    {
        private ManagementDateTimeConverter()
        {
        }

        // Returns the local time of the DMTF text; the last four characters are the UTC offset in minutes.
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }

            var time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
