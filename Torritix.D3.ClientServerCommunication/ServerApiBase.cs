using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Torritix.D3.Core;
using Torritix.D3.ClientServerCommunication.Models;
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;


namespace Torritix.D3.ClientServerCommunication
{
    /// <summary>
    /// Class ServerApiBase.
    /// Implements the <see cref="System.MarshalByRefObject" />
    /// </summary>
    /// <seealso cref="MarshalByRefObject" />
    public abstract class ServerApiBase : MarshalByRefObject
    {      
        /// <summary>
        /// Gets or sets the repository.
        /// </summary>
        /// <value>The repository.</value>
        [Import(AllowRecomposition = true)]
        protected IClientDataRepository Repository { get; set; }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>The logger.</value>
        [Import(AllowRecomposition = true)]
        protected IWin32Logging Logger { get; set; }

       

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerApiBase" /> class.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="logger">The logger.</param>
        protected ServerApiBase(IClientDataRepository repository, 
          IWin32Logging logger)
        {
            this.Repository = repository;
            Logger = logger;         
        }

        /// <summary>
        /// Syncs the message sender.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>RulesetResult&lt;List&lt;ServerMessageEnvelope&gt;&gt;.</returns>
        public abstract Task<RulesetResult<List<ServerMessageEnvelope>>> SyncMessageSender(MessageSyncRequest request
          , List<NeonField> configuration);

    }
}
