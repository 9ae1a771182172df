using System;
using System.Diagnostics;
using System.Reflection;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Public event profile
    /// </summary>
    public class EventProfile
    {
        #region Declarations and properites              

        /// <summary>
        /// A unique identifier for this event.
        /// </summary>
        public Guid EventUniqueId { get; set; }        
        
        /// <summary>
        /// When the message event was created in the local machine's time zone
        /// </summary>
        public DateTime EventCreatedUtc { get; set; }

        /// <summary>
        /// Event sent timestamp from sdk to batch
        /// </summary>
        public DateTime EventSentUtc { get; set; }

        /// <summary>
        /// Event sent type identifer from sdk
        /// </summary>
        public EventSentType EventSentType { get; set; }

        /// <summary>
        /// Event source property
        /// </summary>
        public string SRC { get; set; } = "SDK-" + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        #endregion
    }

    /// <summary>
    /// Defines event sent type
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]    
    public enum EventSentType
    {
        /// <summary>
        /// Real time event
        /// </summary>
        RealTime = 0,
        /// <summary>
        /// Store and forward event
        /// </summary>
        StoreAndFwd
    }
}
