/*
 * Exposes the tag text that identifies a counted event.
 */
namespace Torritix.Pla.P1.MessageClient
{
    interface IEventTagCounter
    {
        string EventTag { get; set; }
    }
}
