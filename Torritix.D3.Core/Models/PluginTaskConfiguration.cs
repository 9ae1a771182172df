/*
 * Settings for one plugin task. The nullable intervals can be left unset, and configuration fields
 * are NeonField rows joined through PluginTaskConfigurationId, alongside the message and UI
 * templates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class PluginTaskConfiguration : Entity
    {
        public double? ExecutingInterval { get; set; }
        public double? MinimumMessageSyncInterval { get; set; }

        [ForeignKey("PluginTaskConfigurationId")]
        public virtual List<NeonField> PluginTaskConfigurationMetadata { get; set; }

        public MessageTemplate MessageTemplate { get; set; }

        public UiTemplateTypeEnum UiTemplate { get; set; }
    }
}
