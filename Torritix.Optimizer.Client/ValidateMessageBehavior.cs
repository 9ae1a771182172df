using System;
using Torritix.Optimizer.Contract.ClientAnnunciator;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Defines the action invoked when an invalid message is received by the listener. See
    /// <see cref="ValidateMessageBehavior"/>.
    /// </summary>
    public enum InvalidMessageAction
    {
        /// <summary>
        /// Ignore the invalid message.
        /// </summary>
        Ignore,
        /// <summary>
        /// Throw an <see cref="InvalidMessageException"/> when an invalid message is encountered.
        /// </summary>
        ThrowException,
    }

    /// <summary>
    /// Validates inbound messages against the cryptographic signature of the owner credentials of the parent
    /// subcomponent.
    /// </summary>
    public sealed class ValidateMessageBehavior : IListenerBehavior, IDisposable
    {
        private readonly ConnectionContext _ConnectionContext;
        private readonly InvalidMessageAction _Action;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connectionContext">
        /// Context of the connection to the SDA.
        /// </param>
        /// <param name="action">
        /// Action to invoke upon receiving an invalid message.
        /// </param>
        public ValidateMessageBehavior(ConnectionContext connectionContext, InvalidMessageAction action)
        {
            _ConnectionContext = connectionContext;
            _Action = action;
        }
        /// <summary>
        /// Dispose implementation for the message validator, for cleanup and to uphold the dispose
        /// pattern. See <see cref="IDisposable"/> for more information regarding the dispose
        /// pattern. Disposes the public key of the <see cref="ConnectionContext"/> instance.
        /// </summary>
        public void Dispose()
        {
            _ConnectionContext.PublicKey.Dispose();
        }
        /// <summary>
        /// See <see cref="IListenerBehavior.Evaluate"/>.
        /// </summary>
        public ListenerBehaviorResult Evaluate(Message message)
        {
            if (message.IsAuthentic(_ConnectionContext.PublicKey))
            {
                return ListenerBehaviorResult.MoveNext;
            }

            // Message is not authentic - handle it accordingly:
            switch (_Action)
            {
                case InvalidMessageAction.Ignore:
                    return ListenerBehaviorResult.ReturnFalse;
                case InvalidMessageAction.ThrowException:
                    throw new InvalidMessageException("The message is not authentic");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
