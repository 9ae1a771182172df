/*
 * Software event kinds; the name text is written into event JSON.
 */
namespace Torritix.Pla.P1.MessageClient
{
    enum SoftwareEventType
    {
        HB,
        OTP,
        EventCounter,
        MetricBased
    }
}
