/*
 * Telemetry category written to events: SW for plain events, SWC for complex ones.
 */
namespace Torritix.Pla.P1.MessageClient
{
    enum EventTelementryType
    {
        SW,
        HW,
        SWC
    }
}
