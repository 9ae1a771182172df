/*
 * An event with a tag and a single text value. It renders as JSON that also states whether
 * encryption is supported and carries a yes/no marker for an empty value. Encryption support
 * defaults to false here, unlike complex events.
 */
using System;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal class SoftwareMetricEvent : SoftwareEventCounter, IEventMetric
    {
        #region Declarations and properites
                
        public String EventValue { get; set; }
        public bool IsEncryptionSupported { get; set; }
        /// <summary>
        /// Holds the text "yes" or "no" rather than a bool, set once in the constructor from the
        /// value passed in.
        /// </summary>
        public String isEvEmpty { get; set; }
        #endregion

        #region Constructors and initialization

        /// <summary>
        /// Example: an eventValue of three spaces is stored as is, with isEvEmpty "yes"; "42" gives
        /// "no". Changing EventValue later does not update the marker.
        /// </summary>
        internal SoftwareMetricEvent(string customEventTag, string eventValue, bool isEncryptionSupported = false) : base(customEventTag)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = SoftwareEventType.MetricBased;
            EventTelementryType = EventTelementryType.SW;
            EventSentUtc = DateTime.UtcNow;
            EventTag = customEventTag;
            EventValue = eventValue;
            IsEncryptionSupported = isEncryptionSupported;
            isEvEmpty = (String.IsNullOrWhiteSpace(eventValue) ? "yes" : "no");
        }
        #endregion

        #region GetEventJson()
        /// <summary>
        /// Adds the value, the encryption flag and the emptiness marker to the counter fields;
        /// EventType is not written.
        /// </summary>
        internal string GetEventJson()
        {
            var items = new List<JsonFieldItem>();

            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_UID, EventUniqueId.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TIMESTAMP, EventCreatedUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_SENT_TIMESTAMP, EventSentUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TAG, EventTag);
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_VALUE, EventValue);
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TELEMETRY_TYPE, EventTelementryType.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.IS_ENCRYPTIONSUPPORTED, IsEncryptionSupported.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_SRC, SRC);
            MessageTransformer.FieldsUpdate(items, JsonParameters.ISEVEMPTY, isEvEmpty);

            return MessageTransformer.FieldsToMessage(items);
        }
        #endregion
        
    }
}
