/*
 * Represents an event whose value is a list of key-value pairs and renders it as a JSON message
 * with those pairs nested under the event value field. It reuses the counter's tag handling but
 * marks itself as a metric-based event in the SWC category, and by default it supports encryption.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using System;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal class SoftwareComplexEvent : SoftwareEventCounter, IComplexEvent
    {
        public IList<KeyValuePair<string, string>> EventValue { get; set; }
        public bool IsEncryptionSupported { get; set; }
        public bool IsComplexEvent { get; set; }

        /// <summary>
        /// The base constructors have already stamped an id and times; these are generated again
        /// here, and the type and category are overwritten, so this constructor's values win.
        /// </summary>
        internal SoftwareComplexEvent(string customEventTag, IList<KeyValuePair<string, string>> eventValue, bool isEncryptionSupported = true) : base(customEventTag)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = SoftwareEventType.MetricBased;
            EventTelementryType = EventTelementryType.SWC;
            EventSentUtc = DateTime.UtcNow;
            EventTag = customEventTag;
            EventValue = eventValue;
            IsEncryptionSupported = isEncryptionSupported;
            IsComplexEvent = true;
        }

        /// <summary>
        /// Hides the base GetEventJson rather than overriding it, so a caller holding the object
        /// through a base-type reference gets the base fields instead. The pairs are first
        /// serialized into their own message and then added as one field with the extra true flag.
        /// A null EventValue throws in the loop, and EventType is not written.
        /// </summary>
        internal string GetEventJson()
        {
            var itemsFields = new List<JsonFieldItem>();
            var evValues = new List<JsonFieldItem>();

            /** base class message Fields*/
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.EVENT_UID, EventUniqueId.ToString());
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.EVENT_TIMESTAMP, EventCreatedUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.EVENT_SENT_TIMESTAMP, EventSentUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.EVENT_TAG, EventTag);
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.EVENT_TELEMETRY_TYPE, EventTelementryType.ToString());
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.IS_ENCRYPTIONSUPPORTED, IsEncryptionSupported.ToString());
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.IS_COMPLEXEVENT, IsComplexEvent.ToString());
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.EVENT_SRC, SRC);
            foreach (KeyValuePair<string, string> item in EventValue)
            {
                MessageTransformer.FieldsUpdate(evValues, item.Key, item.Value);
            }
            MessageTransformer.FieldsUpdate(itemsFields, JsonParameters.EVENT_VALUE, MessageTransformer.FieldsToMessage(evValues), true);

            return MessageTransformer.FieldsToMessage(itemsFields);
        }

    }
}
