using System;
using Torritix.D3.Core.Hsa;
using Torritix.D3.Core.Logging;

namespace Torritix.D3.WinSvc.Controller.CustomDbReaders
{
    /// <summary>
    /// Reads guidance content from the client database.
    /// </summary>
    public interface IGuidanceReader
    {
        /// <summary>
        /// Gets the guidance content for the given messageid
        /// </summary>
        GuidanceMessage GetGuidanceForMessageId(Guid messageId);

        /// <summary>
        /// Gets the target application path for the given messageid
        /// </summary>
        string GetGuidanceTargetApplicationForMessageId(Guid messageId, IWin32Logging logger);
    }
}
