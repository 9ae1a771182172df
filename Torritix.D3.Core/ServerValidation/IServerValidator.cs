/*
 * Validates servers by URL or through two configurable base URLs, and exposes a
 * certificate-validation callback.
 */
using System.Net.Security;

namespace Torritix.D3.Core.ServerValidation
{
    public interface IServerValidator
    {
        RemoteCertificateValidationCallback ValidationCallback { get; }

        bool Validate(string url);

        string CirrusBaseUrl { get; set; }

        string SwaBaseUrl { get; set; }

        bool ValidateCirrus();

        bool ValidateSwa();
    }
}
