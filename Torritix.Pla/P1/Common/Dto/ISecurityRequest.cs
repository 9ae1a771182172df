/*
 * Contract for requests that carry entropy text and a serial number.
 */
namespace Torritix.Pla.P1.Common.Dto
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface ISecurityRequest
    {
        string Entropy { get; set; }

        string SerialNumber { get; set; }
    }
}
