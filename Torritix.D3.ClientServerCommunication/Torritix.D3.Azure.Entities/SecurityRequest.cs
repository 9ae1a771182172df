using System.Collections.Specialized;

namespace Torritix.D3.Azure.Entities
{
    public class SecurityRequest
    {
        public string Entropy { get; set; }

        public string ClientID { get; set; }

        /// <summary>
        /// The key names are what the server signs with, see HMACHelper.GenerateHmac.
        /// </summary>
        public virtual NameValueCollection ToNameValueCollection()
        {
            return new NameValueCollection
                {
                    { "Entropy", Entropy },
                    { "ClientID", ClientID }
                };
        }
    }
}
