/*
 * Describes a hardware telemetry event that stamps a new id and the current UTC time when created
 * and renders itself as a message of short keyed fields, with the raw value Base64-encoded.
 */
using Torritix.Pla.P1.Common.Dto;
using System;
using System.Collections.Generic;

namespace Torritix.Pla.P1.MessageClient
{
    internal class HardwareDdvEvent : TelemetryEvent
    {
        internal HardwareEventType EventType { get; set; }

        internal byte[] EventValue { get; set; }

        private HardwareDdvEvent()
        {
        }

        internal HardwareDdvEvent(HardwareEventType eventType, byte[] eventValue)
        {
            EventUniqueId = Guid.NewGuid();
            EventCreatedUtc = DateTime.UtcNow;
            EventType = eventType;
            EventTelementryType = EventTelementryType.HW;
            // Created and sent times both take the current time at construction.
            EventSentUtc = DateTime.UtcNow;
            EventValue = eventValue;
        }

        internal string GetEventJson()
        {
            List<JsonFieldItem> mergedJsonFields = new List<JsonFieldItem>();

            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "EUID", EventUniqueId.ToString(), false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "TS", EventCreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "ESTS", EventSentUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"), false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "ET", EventType.ToString(), false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "ETT", EventTelementryType.ToString(), false, true);
            // Convert.ToBase64String throws if EventValue is null.
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "EV", Convert.ToBase64String(EventValue), false, true);
            Common.MessageTransformer.FieldsUpdate(mergedJsonFields, "SRC", SRC, false, true);

            return Common.MessageTransformer.FieldsToMessage(mergedJsonFields);
        }
    }
}
