/*
 * Gives the short JSON names of an event's fields as compile-time string constants, so every use
 * of a constant has its value built into the calling code.
 */
namespace Torritix.Pla.P1.Common
{
    /// <summary>
    /// Field names of an event's JSON.
    /// </summary>
    internal static class JsonParameters
    {
        internal const string EVENT_UID = "EUID";
        internal const string EVENT_TIMESTAMP = "TS";
        internal const string EVENT_SENT_TIMESTAMP = "ESTS";
        /// <summary>
        /// EVENT_TYPE and EVENT_TAG both have the value ET, so code that uses either constant reads
        /// and writes the same JSON field.
        /// </summary>
        internal const string EVENT_TYPE = "ET";
        internal const string EVENT_TAG = "ET";
        internal const string EVENT_TELEMETRY_TYPE = "ETT";
        internal const string EVENT_VALUE = "EV";
        internal const string EVENT_SRC = "SRC";
        internal const string IS_ENCRYPTIONSUPPORTED = "IsEncryptionSupported";
        internal const string IS_COMPLEXEVENT = "IsComplexEvent";
        internal const string ISEVEMPTY = "isEvEmpty";
    }
}
