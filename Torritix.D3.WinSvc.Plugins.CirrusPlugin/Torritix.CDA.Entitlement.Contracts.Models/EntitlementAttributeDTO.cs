/*
 * One name and value pair attached to an entitlement.
 */
namespace Torritix.CDA.Entitlement.Contracts.Models
{
    public class EntitlementAttributeDTO
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
