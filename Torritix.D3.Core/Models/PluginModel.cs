/*
 * Serializable transfer shape of a plugin: name, string version plus four numeric parts, supported
 * message templates, state and a changed flag; unlike Plugin it has no key or timestamps.
 */
using System;
using System.Collections.Generic;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class PluginModel
    {
        public string PluginName { get; set; }

        public string PluginVersion { get; set; }

        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public int PrivateVersion { get; set; }

        public int BuildVersion { get; set; }

        public List<MessageTemplate> MessageTemplates { get; set; }

        public PluginState PluginState { get; set; }

        public bool ValueHasChanged { get; set; }
    }
}
