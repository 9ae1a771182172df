/*
 * Holds the names under which a sent message's fields are written. Each constant's value is
 * spelled exactly as the constant's own name, including the lower-case first letter of isEvEmpty,
 * so the names written to the message match the identifiers in code.
 */
namespace Torritix.Pla.Common.Serialization.Json
{
    /// <summary>
    /// Field names of a sent message: the event fields and the device and application profile
    /// fields merged into it.
    /// </summary>
    internal static class JsonFieldConstants
    {
        internal const string ST = "ST";
        internal const string SN = "SN";
        internal const string MFR = "MFR";
        internal const string PN = "PN";
        internal const string OSVer = "OSVer";
        internal const string OSSku = "OSSku";
        internal const string LC = "LC";
        internal const string GeoId = "GeoId";
        internal const string OCD = "OCD";
        internal const string AppKey = "AppKey";
        internal const string DAID = "DAID";
        internal const string AppVersion = "AppVersion";
        internal const string SV = "SV";
        /// <summary>
        /// EUID, ESTS, EV and the last three names have the same values as the matching constants
        /// in JsonParameters, so these fields keep the names the event's own JSON already gives
        /// them.
        /// </summary>
        internal const string EUID = "EUID";
        internal const string ESTS = "ESTS";
        internal const string EV = "EV";
        internal const string IsEncryptionSupported = "IsEncryptionSupported";
        internal const string IsComplexEvent = "IsComplexEvent";
        internal const string isEvEmpty = "isEvEmpty";
    }
}
