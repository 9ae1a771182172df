using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Torritix.Asimov.ServiceModel.Description;
using Torritix.Asimov.ServiceProcess.Triggers;
using Torritix.Optimizer.Contract;
using static Torritix.Optimizer.Communication.Configuration;
using ActivateResult = Torritix.Asimov.ServiceProcess.Triggers.ActivateResult;

namespace Torritix.Optimizer.Client
{
    /// <summary>
    /// Use this class to create clients for communicating with the Torritix SDA.
    /// </summary>
    public sealed class TorritixOptimizerClient
    {
        private readonly bool _AutoActivateService;
        private readonly ChannelFactory<ICommandRouter> _ChannelFactory;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="endpointPath">
        /// Path of the command router endpoint (default is CommandRouter, do not specify the protocol or an
        /// actual endpoint, such as net.pipe://localhost/CommandRouter, only the endpoint name(s)). You can
        /// specify multiple endpoints by delineating endpoint path strings with a semicolon.
        /// </param>
        /// <param name="autoActivateService">
        /// Automatically activate the service when requesting a proxy to instantiate a contract class
        /// (default is true). If set to false, the service must be running or a
        /// ServiceNotActivatedException is thrown when attempting to create a proxy.
        /// </param>
        public TorritixOptimizerClient(string endpointPath = "CommandRouter", bool autoActivateService = true)
        {
            _AutoActivateService = autoActivateService;

            Binding binding = Communication.Configuration.Binding;
            Uri uri = new UriBuilder(binding.Scheme, "localhost")
            {
                Path = endpointPath
            }.Uri;

            _ChannelFactory = new ChannelFactory<ICommandRouter>(binding, new EndpointAddress(uri));
            _ChannelFactory.Endpoint.EndpointBehaviors.Add(new GlobalDataContractResolverBehavior());
            _ChannelFactory.Endpoint.EndpointBehaviors.Add(new GlobalErrorHandlerBehavior());

            const bool verboseErrorsByDefault = true;
            _ChannelFactory.Endpoint.EndpointBehaviors.Add(
                new DevelopmentBehavior(false, new DevelopmentMode(verboseErrorsByDefault)));
        }
        /// <summary>
        /// Requests an object implementing the specified contract type <typeparam name="T"/>.
        /// </summary>
        /// <typeparam name="T">
        /// The type of the contract for which the client is requesting an implementation.
        /// </typeparam>
        /// <returns>
        /// Object implementing the Torritix SDA contract type <typeparam name="T"/>.
        /// </returns>
        public T Create<T>(ClientInfo clientInfo) where T : IContract
        {
            return (T) Create(clientInfo, typeof(T));
        }
        /// <summary>
        /// Creates a proxy object implementing the given contract type, activating the service first
        /// if required.
        /// </summary>
        /// <param name="clientInfo">
        /// The client info.
        /// </param>
        /// <param name="contractType">
        /// Type of the contract.
        /// </param>
        /// <returns>
        /// An object of the contract type.
        /// </returns>
        public object Create(ClientInfo clientInfo, Type contractType)
        {
            if (ActivateService())
            {
                ICommandRouter commandRouter = _ChannelFactory.CreateChannel();
                object proxy = Contract.ClientProxy.ContractProxyManager.CreateProxy(contractType, clientInfo, commandRouter);

                return proxy;
            }
            throw new ServiceNotActivatedException();
        }

        private bool ActivateService()
        {
            if (!_AutoActivateService)
            {
                // short-circuit: We're not auto activating, just go on our merry way
                return true;
            }

            ActivateResult activateResult = new NamedPipeServiceTrigger(NamedPipeTriggerName).Activate(
                ServiceName, TriggerTimeout);

            switch (activateResult)
            {
                case ActivateResult.Success:
                    return true;
                case ActivateResult.Fail:
                    return false;
                case ActivateResult.NotInstalled:
                    throw new ServiceNotInstalledException();
                case ActivateResult.Disabled:
                    throw new ServiceDisabledException();
                default:
                    throw new ArgumentOutOfRangeException("activateResult");
            }
        }
    }
}
