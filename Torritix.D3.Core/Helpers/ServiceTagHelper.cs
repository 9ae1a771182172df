/*
 * Builds device-identification strings from DeviceInfoHelper hardware values and exposes them both
 * statically and through explicit IServiceTagHelper members that forward to the statics.
 */
using Torritix.D3.Core.Helpers;
using System;
namespace Torritix.D3.Core.Helpers
{ 
    public class ServiceTagHelper : IServiceTagHelper
    {
        public static string GetServiceTagPlus()
        {
            // "G" uses the current culture and local time, so the leading field's format varies by
            // machine settings.
            var timestamp = string.Format("{0:G}", DateTime.Now);
            string s = DeviceInfoHelper.GetServiceTag();
            string v = DeviceInfoHelper.GetVendor();
            string n = DeviceInfoHelper.GetName();
            string t = DeviceInfoHelper.GetBaseBoardSerialNumber();
            string m = DeviceInfoHelper.GetProduct();
            // Fields are pipe-joined in fixed order; a value containing '|' would shift later
            // fields when split.
            return string.Format("{0}|TORRITIX1|{1}|{2}|{3}|{4}|{5}", timestamp, s, v, n, t, m);
        }
        public static string GetServiceTag()
        {
            return DeviceInfoHelper.GetServiceTag();
        }

        string IServiceTagHelper.GetServiceTagPlus() => GetServiceTagPlus();

        string IServiceTagHelper.GetServiceTag() => GetServiceTag();
    }
}
