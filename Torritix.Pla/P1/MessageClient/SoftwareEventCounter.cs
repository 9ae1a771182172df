/*
 * An event identified by a tag supplied by the caller, rendered as JSON with the tag in place of
 * the event type. Metric and complex events derive from it and set their own type, value and
 * rendering.
 */
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using System;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal class SoftwareEventCounter : SoftwareEvent, IEventTagCounter
    {
        #region Declarations and properites

        public String EventTag { get; set; }         
        #endregion

        #region Constructors and initialization

        private SoftwareEventCounter() : base(SoftwareEventType.EventCounter)
        {
            
        }

        /// <summary>
        /// Repeats the stamping the base constructor already did, so the id and times come from
        /// this constructor; the tag is stored unchanged, null included.
        /// </summary>
        internal SoftwareEventCounter(string customEventTag) : base(SoftwareEventType.EventCounter)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = SoftwareEventType.EventCounter;
            EventTelementryType = EventTelementryType.SW;
            EventSentUtc = DateTime.UtcNow;
            EventTag = customEventTag;
        }

        #endregion

        #region GetEventJson()

        /// <summary>
        /// Writes the same fields as the base renderer except that EVENT_TAG replaces EVENT_TYPE.
        /// The method is not virtual, so the static type of the reference decides which renderer
        /// runs.
        /// </summary>
        internal string GetEventJson()
        {
            var items = new List<JsonFieldItem>();

            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_UID, EventUniqueId.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TIMESTAMP, EventCreatedUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_SENT_TIMESTAMP, EventSentUtc.ToString(PlatinumBatchOptions.LOGD));
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TAG, EventTag);
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_TELEMETRY_TYPE, EventTelementryType.ToString());
            MessageTransformer.FieldsUpdate(items, JsonParameters.EVENT_SRC, SRC);            

            return MessageTransformer.FieldsToMessage(items);
        }
        #endregion

    }
}
