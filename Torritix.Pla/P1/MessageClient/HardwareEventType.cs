/*
 * Names the kinds of hardware telemetry event.
 */
namespace Torritix.Pla.P1.MessageClient
{
    enum HardwareEventType
    {
        DdvSummaryDaily,
        DdvAlert
    }
}
