namespace Torritix.D3.ClientServerCommunication.Models
{
    /// <summary>
    ///     Class FeatureModel.
    /// </summary>
    public class FeatureModel
    {
        /// <summary>
        ///     Gets or sets the plug in domain.
        /// </summary>
        /// <value>The plug in domain.</value>
        public string PlugInDomain { get; set; }

        /// <summary>
        ///     Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="FeatureModel" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; }
    }
}
