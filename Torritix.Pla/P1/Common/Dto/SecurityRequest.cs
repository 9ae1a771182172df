/*
 * Carries an entropy string and a serial number, checks that both are present, and exposes them as
 * a NameValueCollection or as a readable string.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common.Dto
{
    [ComVisible(true)]
    public class SecurityRequest : ISecurityRequest
    {
        public SecurityRequest() { }
        public string Entropy { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Both values must contain a non-whitespace character, so a serial number of "  " makes
        /// the request invalid. The property is virtual so derived requests can add their own
        /// checks.
        /// </summary>
        public virtual bool IsValidRequest { get { return !string.IsNullOrWhiteSpace(this.Entropy) && !string.IsNullOrWhiteSpace(this.SerialNumber); } }

        public virtual NameValueCollection ToNameValueCollection()
        {
            // The keys match the property names. Null values are added as they are rather than
            // skipped.
            return new NameValueCollection
                {
                    { "Entropy", Entropy },
                    { "SerialNumber", this.SerialNumber }
                };
        }

        public override string ToString()
        {
            return String.Format("Entropy: {0}, SerialNumber: {1}", Entropy, SerialNumber);
        }
    }
}
