/*
 * Turns the security API's JSON list of Event Hub endpoints into ways to send a sync request,
 * using the first entry of that list. SendEventHubMessage builds an SDK sender from the entry's
 * SAS details and sends the request as one UTF-8 JSON event. GetEventHubUri and GetEventHubToken
 * instead return what a plain HTTPS POST to the publisher needs. Each public method parses the
 * JSON string again on every call and keeps no state besides the logger.
 */
using Torritix.D3.ClientServerCommunication.Models;
using Torritix.D3.Core;
using Torritix.D3.Azure.Entities;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Microsoft.ServiceBus.Messaging;
using Microsoft.ServiceBus;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace Torritix.D3.ClientServerCommunication
{
    public class SenderAPI
    {
        /// <summary>
        /// When the object is built with new, as ServerApi does, only the constructor sets this.
        /// </summary>
        [Import(AllowRecomposition = true)]
        private IWin32Logging Logger { get; set; }

        public SenderAPI(IWin32Logging logger)
        {
            Logger = logger;
        }

        public async Task SendEventHubMessage(MessageSyncRequest messageSyncRequestObj, string responseMessage)
        {
            Guid clientId = messageSyncRequestObj.ClientId;

            // This is checked before parsing, so an empty endpoint response fails with this
            // exception rather than inside the JSON parser.
            if (string.IsNullOrWhiteSpace(responseMessage))
            {
                throw new Exception("Event Hub response is either null, empty or only consists of whitespaces");
            }

            EventHubSender sender = await GetEventHubSender(responseMessage);

            var message = JsonConvert.SerializeObject(messageSyncRequestObj);
            await sender.SendAsync(new EventData(System.Text.Encoding.UTF8.GetBytes(message)));
        }

        public async Task<EventHubSender> GetEventHubSender(string endpointInfo)
        {
            List<EndPointInfo> lstendpoints = JsonConvert.DeserializeObject<List<EndPointInfo>>(endpointInfo);

            if (endpointInfo == null)
            {
                throw new ArgumentNullException("End Point Info retrieved is null");
            }

            // Only the first endpoint is used, and an empty list throws here.
            EndPointInfo epInfo = lstendpoints.First();

            // Generate the client that is used to send the messages. Pass in the SAS information and the path to the outbound queue
            return EventHubSender.CreateFromConnectionString(
               ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature(new Uri(epInfo.NamespaceUrl), epInfo.EventHubName, epInfo.Publisher, epInfo.Token));
        }

        public string GetEventHubUri(string securityApiResponse)
        {
            EndPointInfo eventHubEndPoint = GetEventHubEndPoint(securityApiResponse);
            string eventHubUri = eventHubEndPoint.NamespaceUrl.Replace("sb:", "https:");
            eventHubUri = eventHubUri + eventHubEndPoint.EventHubName + "/publishers/" + eventHubEndPoint.Publisher + "/messages";
            return eventHubUri;
        }

        public EndPointInfo GetEventHubEndPoint(string securityApiResponse)
        {
            List<EndPointInfo> lstEndPoints = JsonConvert.DeserializeObject<List<EndPointInfo>>(securityApiResponse);
            EndPointInfo endPointInfo = lstEndPoints.First();
            return endPointInfo;
        }

        public string GetEventHubToken(string securityApiResponse)
        {
            return GetEventHubEndPoint(securityApiResponse).Token;
        }
    }
}
