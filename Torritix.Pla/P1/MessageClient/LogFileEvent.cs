/*
 * Describes a log telemetry event whose type is supplied by the caller and whose free-text tag is
 * sent in the ET field. It stamps a new id and the current UTC time when created, and renders
 * itself as short keyed fields with the value Base64-encoded.
 */
using Torritix.Pla.P1.Common.Dto;
using System;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal class LogFileEvent : TelemetryEvent
    {
        internal string EventTag { get; set; }

        internal byte[] EventValue { get; set; }

        private LogFileEvent()
        {
        }

        internal LogFileEvent(EventTelementryType eventType, string eventTag, byte[] eventValue)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventTag = eventTag;
            EventTelementryType = eventType;
            EventSentUtc = DateTime.UtcNow;
            EventValue = eventValue;
        }

        internal string GetEventJson()
        {
            List<JsonFieldItem> mergedJsonFields = new List<JsonFieldItem>();

            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "EUID", EventUniqueId.ToString(), false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "TS", EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "ESTS", EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            // The ET key carries the caller's tag here, not an enum name.
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "ET", EventTag, false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "ETT", EventTelementryType.ToString(), false, true);
            // A null EventValue makes Convert.ToBase64String throw.
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "EV", Convert.ToBase64String(EventValue), false, true);

            return Common.MessageTransformer.FieldsToMessage(mergedJsonFields);
        }
    }
}
