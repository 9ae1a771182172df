using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Torritix.Asimov.ServiceModel.Description;
using Torritix.Optimizer.Communication;
using Torritix.Optimizer.Contract;
using Torritix.Optimizer.Contract.ClientAnnunciator;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Defines a message listener host, which facilitates communication with Torritix SDA.
    /// </summary>
    public sealed class MessageListenerHost
    {
        private readonly ServiceHost _ServiceHost;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="messageListener">
        /// Message listener instance used by the message listener host.
        /// </param>
        public MessageListenerHost(IMessageListener messageListener)
        {
            _ServiceHost = new ServiceHost(messageListener);
            _ServiceHost.Closed += ServiceHost_Closed;
        }
        /// <summary>
        /// Opens the message listener host.
        /// </summary>
        /// <returns>
        /// Client descriptor of the opened host.
        /// </returns>
        public ClientDescriptor Open()
        {
            Guid clientHandle = Guid.NewGuid();

            Uri uri = Communication.Configuration.GetEndpointAddress(clientHandle);
            ServiceEndpoint serviceEndpoint = _ServiceHost.AddServiceEndpoint(
                typeof(IMessageListener), Communication.Configuration.Binding, uri);
            serviceEndpoint.EndpointBehaviors.Add(new GlobalDataContractResolverBehavior());
            serviceEndpoint.EndpointBehaviors.Add(new GlobalErrorHandlerBehavior());

            const bool verboseErrorsByDefault = false;
            serviceEndpoint.EndpointBehaviors.Add(
                new DevelopmentBehavior(false, new DevelopmentMode(verboseErrorsByDefault)));

            _ServiceHost.Open();
            return new ClientDescriptor(clientHandle);
        }
        /// <summary>
        /// Closes the message listener host. 
        /// </summary>
        public void Close()
        {
            _ServiceHost.Close();
        }

        // Dispose (via InstanceContextMode.Single)
        private void ServiceHost_Closed(object sender, EventArgs e)
        {
            IDisposable service = _ServiceHost.SingletonInstance as IDisposable;
            if (service != null)
            {
                service.Dispose();
            }
        }
    }
}
