using System;
using System.Collections.Generic;

namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class ClientMessageChangedFeatures.
    /// </summary>
    [Serializable]
    public class ClientMessageChangedFeatures : ClientMessage
    {
        /// <summary>
        ///     The feature changes
        /// </summary>
        public List<FeatureModel> FeatureChanges;
    }
}
