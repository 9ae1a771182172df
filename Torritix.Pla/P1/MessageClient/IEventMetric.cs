/*
 * Exposes the single text value that a metric event carries.
 */
namespace Torritix.Pla.P1.MessageClient
{
    interface IEventMetric
    {
        string EventValue { get; set;}
    }
}
