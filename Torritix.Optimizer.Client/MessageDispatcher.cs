using Torritix.Optimizer.Contract.ClientAnnunciator;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Defines the message dispatcher delegate, used by <see cref="BasicMessageListener"/>.
    /// </summary>
    /// <param name="message">
    /// Torritix SDA message.
    /// </param>
    /// <returns>
    /// True upon successful dispatch, false upon failure to dispatch the message.
    /// </returns>
    public delegate bool MessageDispatcher(Message message);
}
