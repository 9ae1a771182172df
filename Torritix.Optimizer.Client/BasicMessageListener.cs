using System;
using System.ServiceModel;
using Torritix.Optimizer.Contract.ClientAnnunciator;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Defines the basic message listener, which merely allows the client to handle dispatched messages in a
    /// flexible manner. Clients may alternatively derive from <see cref="MessageListener"/> to handle
    /// dispatched messages.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public sealed class BasicMessageListener : MessageListener
    {
        private readonly MessageDispatcher _MessageDispatcher;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="messageDispatcher">
        /// Callback invoked when the listener receives a message.
        /// </param>
        public BasicMessageListener(MessageDispatcher messageDispatcher)
        {
            if (messageDispatcher == null)
            {
                throw new ArgumentNullException("messageDispatcher");
            }

            _MessageDispatcher = messageDispatcher;
        }
        /// <summary>
        /// Implements the built-in dispatch method via the supplied <see cref="MessageDispatcher"/>.
        /// </summary>
        /// <param name="message">
        /// Torritix SDA message.
        /// </param>
        /// <returns>
        /// True upon successful dispatch, false upon failure to dispatch the message.
        /// </returns>
        protected sealed override bool Dispatch(Message message)
        {
            return _MessageDispatcher(message);
        }
    }
}
