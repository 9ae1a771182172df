/*
 * Key names for the client's settings, kept in one place so that code reading and writing settings
 * uses identical strings. Each field holds the lookup key, not the setting value.
 */
namespace Torritix.Pla.P1.MessageClient
{
    internal class Settings
    {
        internal static string PlatinumFolderPath = "PlatinumFolderPath";
        internal static string BatchSendInterval = "BatchSendIntervalInSeconds";
        internal static string ProfileRefereshInterval = "ProfileRefereshIntervalInSeconds";
        internal static string ProfileExpiration = "ProfileExpirationInSeconds";
        internal static string BatchSize = "BatchSize";
        internal static string BatchSendRetryCount = "BatchSendRetryCount";
        internal static string SendThreshold = "SendThresholdInSeconds";
        internal static string DelayedStart = "DelayedStartInSeconds";
        internal static string MaxStoredMessages = "MaxStoredMessages";
    }
}
