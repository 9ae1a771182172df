/*
 * Adds the telemetry category to the common event profile fields.
 */
namespace Torritix.Pla.P1.MessageClient
{
    internal class TelemetryEvent : EventProfile
    {
        #region Declarations and properites
                
        internal EventTelementryType EventTelementryType { get; set; }       

        #endregion
    }
}
