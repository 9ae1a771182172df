using System.Collections.Generic;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class ClientMessageChangedErrors.
    /// </summary>
    public class ClientMessageChangedErrors
    {
        /// <summary>
        ///     Gets or sets the error messages changes.
        /// </summary>
        public List<string> ErrorChanges { get; set; }
    }
}
