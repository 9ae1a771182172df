using Torritix.Optimizer.Contract.ClientAnnunciator;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Defines actions a behavior can invoke upon evaluating an inbound message from the SDA. See
    /// <see cref="IListenerBehavior"/>.
    /// </summary>
    public enum ListenerBehaviorResult
    {
        /// <summary>
        /// Proceed to the next behavior. If no additional behaviors are registered, dispatch the
        /// message.
        /// </summary>
        MoveNext,
        /// <summary>
        /// Immediately dispatch the message, skipping all other behaviors and discarding any behavior
        /// results pending.
        /// </summary>
        Break,
        /// <summary>
        /// Return true, leaving the message undispatched.
        /// </summary>
        ReturnTrue,
        /// <summary>
        /// Return false, leaving the message undispatched.
        /// </summary>
        ReturnFalse,
    }

    /// <summary>
    /// Defines an inbound message behavior.
    /// </summary>
    public interface IListenerBehavior
    {
        /// <summary>
        /// Evaluates an inbound message from the SDA.
        /// </summary>
        /// <param name="message">
        /// Torritix SDA message.
        /// </param>
        /// <returns>
        /// Behavior evaluation result.
        /// </returns>
        ListenerBehaviorResult Evaluate(Message message);
    }
}
