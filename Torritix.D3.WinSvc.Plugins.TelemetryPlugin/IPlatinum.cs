using System.Collections.Generic;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    /// <summary>
    /// Main plugin interface
    /// </summary>
    public interface IPlatinum
    {
        /// <summary>
        /// Record HeartBeat
        /// </summary>
        void HeartBeat();

        /// <summary>
        /// Record OTP
        /// </summary>
        void OneTimePing();

        /// <summary>
        /// Log event
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        void LogEvent(string eventTag);

        /// <summary>
        /// Log event
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="eventValue">Event value</param>
        void LogEvent(string eventTag, string eventValue);

        /// <summary>
        ///  Log event
        /// </summary>
        /// <param name="eventTag">Event tag</param>
        /// <param name="metadataValuePairs">metadata</param>        
        void LogEvent(string eventTag, List<KeyValuePair<string, string>> metadataValuePairs);

        /// <summary>
        /// Restart Telemetry Client
        /// </summary>
        void ReStartPlatinum();

        /// <summary>
        /// For graceful shutdown of the Platinum
        /// </summary>
        void Quit();

        /// <summary>
        /// Compares Logged on user with previous
        /// </summary>
        /// <returns>True or False</returns>
        bool IsUserChanged();
    }
}
