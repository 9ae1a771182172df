/*
 * Base software event: it fixes the id, the category and the creation and send times at
 * construction, and renders the common fields plus the event type as a JSON message. Counter,
 * metric and complex events build on it.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using System;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal class SoftwareEvent : TelemetryEvent
    {
        internal SoftwareEventType EventType { get; set; }

        #region Constructors and initialization

        private SoftwareEvent()
        {
        }

        /// <summary>
        /// Creation and send times are both taken here, at construction, moments apart.
        /// </summary>
        internal SoftwareEvent(SoftwareEventType eventType)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = eventType;
            EventTelementryType = EventTelementryType.SW;
            EventSentUtc = DateTime.UtcNow;
        }

        #endregion

        #region GetEventJson()

        /// <summary>
        /// Among the shown renderers, this is the only one that writes EventType.
        /// </summary>
        internal string GetEventJson()
        {
            var items = new List<JsonFieldItem>();

            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_UID, EventUniqueId.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TIMESTAMP, EventCreatedUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_SENT_TIMESTAMP, EventSentUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TYPE, EventType.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TELEMETRY_TYPE, EventTelementryType.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_SRC, SRC);

            return MessageTransformer.FieldsToMessage(items);
        }
        #endregion
    }
}
