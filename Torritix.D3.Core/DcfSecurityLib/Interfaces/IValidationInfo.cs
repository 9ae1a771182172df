using System.Collections.Generic;

namespace Torritix.D3.Core.DcfSecurityLib.Interfaces
{
    /// <summary>
    /// All certificate chains that constraints are checked against.
    /// </summary>
    public interface IValidationInfo
    {
        /// <summary>
        /// Collection of validation information for all certificate chains at hand.
        /// </summary>
        IEnumerable<IValidationCert> Certs { get;  }
    }
}
