/*
 * Extends the base security request, with its entropy and client ID, by a geo ID.
 */
namespace Torritix.D3.Azure.Entities
{
    public class EndPointInfoRequest : SecurityRequest
    {
        public string GeoID { get; set; }
    }
}
