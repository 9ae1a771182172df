using System;
using System.Collections.Generic;
using System.ServiceModel;
using Torritix.Optimizer.Contract;
using Torritix.Optimizer.Contract.ClientAnnunciator;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Defines a message listener, which responds to messages received from Torritix SDA.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public abstract class MessageListener : IMessageListener, IDisposable
    {
        private readonly List<IListenerBehavior> _BehaviorList = new List<IListenerBehavior>();

#pragma warning disable 1591
        protected MessageListener() {}
#pragma warning restore 1591
        /// <summary>
        /// Destructor.
        /// </summary>
        /// <remarks>
        /// The destructor of a type deriving from this class should itself make sure to not finalize the
        /// base class it is derived from.
        /// </remarks>
        ~MessageListener()
        {
            Dispose(false);
        }
        /// <summary>
        /// Implementation of the dispose pattern. Invoked by classes deriving from this class for cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Implements the <see cref="IMessageListener.Dispatch"/> method from the base interface
        /// <see cref="IMessageListener"/>. Invokes behavior implementations before finally invoking the
        /// inheritor implementation of the dispatch method.
        /// </summary>
        /// <param name="message">
        /// Torritix SDA message.
        /// </param>
        /// <returns>
        /// True upon successful dispatch, false upon dispatch failure.
        /// </returns>
        bool IMessageListener.Dispatch(Message message)
        {
            foreach (IListenerBehavior behavior in _BehaviorList)
            {
                ListenerBehaviorResult behaviorResult = behavior.Evaluate(message);

                switch (behaviorResult)
                {
                    case ListenerBehaviorResult.Break:
                        return Dispatch(message);
                    case ListenerBehaviorResult.ReturnTrue:
                        return true;
                    case ListenerBehaviorResult.ReturnFalse:
                        return false;
                    case ListenerBehaviorResult.MoveNext:
                        // noop, just keep going with the next behavior
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return Dispatch(message);
        }
        /// <summary>
        /// Implements the built-in dispatch method.
        /// </summary>
        /// <param name="message">
        /// Torritix SDA message.
        /// </param>
        /// <returns>
        /// True upon successful dispatch, false upon failure to dispatch the message.
        /// </returns>
        protected abstract bool Dispatch(Message message);
        /// <summary>
        /// Attaches a behavior to the listener. The behavior is invoked upon each dispatch request.
        /// </summary>
        /// <param name="behavior">
        /// Call back executed prior invoking the classes inheriting from <see cref="MessageListener"/>
        /// pass-through dispatch method implementation.
        /// </param>
        public void Attach(IListenerBehavior behavior)
        {
            _BehaviorList.Add(behavior);
        }
        /// <summary>
        /// Torritix.Optimizer.Client.MessageListener implementation of the Dispose Pattern.
        /// </summary>
        /// <param name="disposing">
        /// False if called via the destructor - otherwise true.
        /// </param>
        /// <remarks>
        /// Derived Torritix.Optimizer.Client.MessageListener class should be sure to call the base
        /// Dispose(bool) implementation if they override this method. Check IDisposable for more
        /// information.
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (IListenerBehavior behavior in _BehaviorList)
                {
                    IDisposable disposable = behavior as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                _BehaviorList.Clear();
            }
        }
    }
}
