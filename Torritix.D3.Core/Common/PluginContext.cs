using System.Collections.Generic;

namespace Torritix.D3.Core.Common
{
    /// <summary>
    /// The context a plugin task runs with: its named parameters.
    /// </summary>
    public class PluginContext
    {
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
    }
}
