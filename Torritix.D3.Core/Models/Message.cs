/*
 * Stored server message with two layers of scheduling. Envelope fields give an id, priority, start
 * and expiry dates and rules; message-level fields repeat that set with a template and status.
 * Rules, manifest items and properties are child lists joined by the foreign keys named in the
 * attributes. Those keys are the ref-id columns on MetaDataRuleModel, ManifestItem and NeonField.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class Message : Entity
    {
        public Guid EnvelopeId { get; set; }

        public long EnvelopePriority { get; set; }

        public DateTime? EnvelopeStartDate { get; set; }

        public DateTime? EnvelopeExpireDate { get; set; }

        public List<MetaDataRuleModel> EnvelopeRules { get; set; }

        public List<MetaDataRuleModel> EnvelopePluginRules { get; set; }

        public bool CannotBeFilteredOutByDisablingAdvertisementMessagePlugin { get; set; }

        public bool HideFromMessageHistory { get; set; }

        public bool HideNavigation { get; set; }

        public bool CanNavigateBackwards { get; set; }

        public bool RequiresClickToProceed { get; set; }
        public DateTime? ViewedOnDate { get; set; }

        #region Message Level

        public Guid MessageId { get; set; }

        public string MessageName { get; set; }

        public MessageTemplate MessageTemplate { get; set; }

        /// <summary>
        /// Stop lower priority messages from executing while this message exists
        /// </summary>
        public bool BlocksLowerPriorityMessagesFromExecuting { get; set; }

        public long MessagePriority { get; set; }

        public DateTime? MessageStartDate { get; set; }

        public DateTime? MessageExpireDate { get; set; }

        /// <summary>
        /// Each rule row points back through MetaDataRuleModelRefId; EnvelopeRules and
        /// EnvelopePluginRules hold the same rule type but carry no such attribute.
        /// </summary>
        [ForeignKey("MetaDataRuleModelRefId")]
        public List<MetaDataRuleModel> MessageRules { get; set; }

        public ServerMessageStatus MessageStatus { get; set; }

        [ForeignKey("ManifestItemRefId")]
        public List<ManifestItem> ManifestItems { get; set; }

        /// <summary>
        /// Properties link through NeonRefId on NeonField. NeonField has separate MetadataRefId and
        /// PluginTaskConfigurationId keys for its other parents.
        /// </summary>
        [ForeignKey("NeonRefId")]
        public List<NeonField> Properties { get; set; }

        public string ProcessedBy { get; set; }

        public string MessageLog { get; set; }

        public DateTime? ResolvedDateTimeUTC { get; set; }

        #endregion Message Level

        
    }
}
