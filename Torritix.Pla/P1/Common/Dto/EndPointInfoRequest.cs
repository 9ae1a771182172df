/*
 * Request for endpoint details that adds a geo identifier to the base security fields.
 */
using System.Runtime.InteropServices;

namespace Torritix.Pla.P1.Common.Dto
{
    [ComVisible(true)]
    public class EndPointInfoRequest: SecurityRequest
    {
        public string GeoID { get; set; }
    }
}
