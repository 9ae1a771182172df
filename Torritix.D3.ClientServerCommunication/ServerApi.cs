/*
 * Implements ServerApiBase's message sync and exports it to MEF. SyncMessageSender checks the
 * request and five named configuration entries, then makes three calls in order. First, an
 * HMAC-signed POST to the traffic-manager service returns a JSON endpoint list. Next, the request
 * goes to the first endpoint's Event Hub through SenderAPI, with a REST POST as fallback. Last, a
 * POST to that endpoint's client-response URL returns the envelope list placed in the result. Each
 * validation failure is logged at debug level and returns an empty list as Entity.
 */
using System;
using Torritix.D3.Core;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Serialization.Json;
using Torritix.D3.ClientServerCommunication.Models;
using Newtonsoft.Json;
using Torritix.D3.Core.Common;
using Torritix.D3.Repository;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Configuration;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Azure.Security.WebApi;
using Torritix.D3.Azure.Entities;

namespace Torritix.D3.ClientServerCommunication
{
    /// <summary>
    /// Class ServerApi.
    /// Implements the <see cref="Torritix.D3.ClientServerCommunication.ServerApiBase" />
    /// </summary>
    /// <seealso cref="Torritix.D3.ClientServerCommunication.ServerApiBase" />
    [Export(typeof(ServerApiBase))]
    public class ServerApi : ServerApiBase
    {
        /// <summary>
        /// This fallback timeout is used when the TimeOut app setting is missing or not an integer.
        /// HttpHelper.MakeClient reads it as seconds, so 1000 gives a limit of 16 minutes 40
        /// seconds.
        /// </summary>
        public int defaultTimeOut = 1000;
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerApi" /> class.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="logger">The logger.</param>
        public ServerApi(IClientDataRepository repository, IWin32Logging logger) : base(repository, logger)
        {

        }

        /// <summary>
        /// This method is used to send message to traffic manager
        /// </summary>
        /// <param name="request">Message sync request</param>
        /// <param name="configuration">Configuration parameters from database.</param>
        /// <returns>Message sync response</returns>
        public async override Task<RulesetResult<List<ServerMessageEnvelope>>> SyncMessageSender(MessageSyncRequest request
          , List<NeonField> configuration)
        {
            // Every early exit hands back this empty list, so callers get an empty list rather
            // than a null Entity on bad input.
            var result = new RulesetResult<List<ServerMessageEnvelope>>();
            List<ServerMessageEnvelope> response = new List<ServerMessageEnvelope>();
            // A Guid.Empty client id is rejected like a null request, since the id is sent as
            // ClientID in the signed endpoint request.
            if (request == null || request.ClientId == Guid.Empty)
            {
                Logger.Debug(new LogMessage() { Message = "MessageSyncRequest is Null or ClientId is empty", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;

            }

            if (configuration == null)
            {
                Logger.Debug(new LogMessage() { Message = "MessageSyncConfiguration is Null.", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;
            }


            // Settings are matched by name ignoring case, and the first match wins if a name
            // repeats. A missing entry and an empty value are both caught by the ?.Value check.
            var webSvcPath = configuration.FirstOrDefault(c => c.Name.Equals(Constants.MessageSync.WebSvcPath, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(webSvcPath?.Value))
            {
                Logger.Debug(new LogMessage() { Message = "MessageSync WebSvcPath is null.", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;
            }

            // The API key goes into the D3AuthorizationKey header of both the traffic-manager
            // client and the client-response client.
            var apiKeyConfig = configuration.FirstOrDefault(c => c.Name.Equals(Constants.MessageSync.ApiKey, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(apiKeyConfig?.Value))
            {
                Logger.Debug(new LogMessage() { Message = "MessageSync ApiKey is null.", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;
            }
            var webSvcEndPoint = configuration.FirstOrDefault(c => c.Name.Equals(Constants.MessageSync.WebSvcEndPoint, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(webSvcEndPoint?.Value))
            {
                Logger.Debug(new LogMessage() { Message = "MessageSync WebSvcEndPoint is null.", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;
            }
            var secretKey = configuration.FirstOrDefault(c => c.Name.Equals(Constants.MessageSync.SecretKey, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(secretKey?.Value))
            {
                Logger.Debug(new LogMessage() { Message = "MessageSync Secret Key is null.", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;
            }

            // This entry must be set for the sync to go on, and an empty value ends it here like
            // the others.
            var proxyDefaultRequestHeader = configuration.FirstOrDefault(c => c.Name.Equals(Constants.MessageSync.ProxyDefaultRequestHeaderKey, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(proxyDefaultRequestHeader?.Value))
            {
                Logger.Debug(new LogMessage() { Message = "MessageSync DefaultRequestHeader is null.", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;
            }
            // The timeout comes from the application config file, not from the configuration list
            // passed in.
            int timeOut;
            if (!int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeOut))
            {
                timeOut = defaultTimeOut;
            }
            // GeoId is taken from the first metadata change whose field name equals the GeoId
            // constant exactly. Unlike the settings above, this comparison is case-sensitive.
            var geoIdRaw = request.ChangedMetadataMessage.MetadataChanges
               .FirstOrDefault(mc => mc.Field.Name == Constants.Metadata.MetadataGeoId)
               ?.Field.Value;

            if (string.IsNullOrEmpty(geoIdRaw))
            {
                Logger.Debug(new LogMessage() { Message = @"GeoId value is not avaiable in config file.", MethodBase = MethodBase.GetCurrentMethod() });
                result.Entity = response;
                return result;
            }

            // The same object is both posted and signed, so the fields the service receives are
            // the ones covered by the HMAC.
            EndPointInfoRequest endpointInfoRequest = new EndPointInfoRequest
            {
                Entropy = HMACHelper.MakeRandomString(),
                ClientID = request.ClientId.ToString(),
                GeoID = geoIdRaw
            };

            // This is serialized up front for the REST fallback, which posts this string rather
            // than letting HttpClient serialize the request.
            string serializedRequest = JsonConvert.SerializeObject(request);
            string strResults = string.Empty;

            // The HMAC travels in the D3Hmac header set by MakeClient, not in the body.
            string hmac = Torritix.D3.Azure.Security.WebApi.HMACHelper.GenerateHmac(secretKey.Value, endpointInfoRequest.ToNameValueCollection());

            using (HttpClient clientTrafficManager = HttpHelper.MakeClient(webSvcEndPoint.Value, apiKeyConfig.Value, hmac, timeOut))
            {
                HttpResponseMessage data = null;

                //API call to get the GetEventHubEndpoints
                data = await clientTrafficManager.PostAsJsonAsync(webSvcPath.Value, endpointInfoRequest).ConfigureAwait(false);

                // On a failure status strResults stays empty, which skips the Event Hub send and
                // leads to the "EndPointInfo is null" branch.
                if (data.IsSuccessStatusCode)
                {
                    strResults = data.Content.ReadAsStringAsync().Result;

                    if (strResults != string.Empty)
                    {
                        // SenderAPI gets this class's logger and parses strResults again on each
                        // call made to it.
                        SenderAPI senderAPI = new SenderAPI(Logger);
                        bool didFirstCallSucceed = true;

                        // Any exception from the SDK send, including a failed parse of the
                        // endpoint list, is logged and switches to the REST fallback instead of
                        // ending the sync.
                        try
                        {
                            await senderAPI.SendEventHubMessage(request, strResults);
                        }
                        catch (Exception ex)
                        {
                            Logger?.Error(new LogMessage() { Message = "MessageSync first call failed: " + ex.Message, MethodBase = MethodBase.GetCurrentMethod() });
                            didFirstCallSucceed = false;
                        }

                        if (!didFirstCallSucceed)
                        {
                            // The fallback reaches the same first endpoint over HTTPS, with that
                            // endpoint's token as the Authorization header.
                            string eventHubUri = senderAPI.GetEventHubUri(strResults);
                            string eventHubToken = senderAPI.GetEventHubToken(strResults);
                            StringContent content = new StringContent(serializedRequest);

                            using (HttpClient eventHubClient = HttpHelper.MakeHttpClientForEventHub(eventHubUri, eventHubToken))
                            {
                                // The full URI is passed here because this client has no base
                                // address.
                                HttpResponseMessage eventHubResponse = await eventHubClient.PostAsync(eventHubUri, content);

                                // A failed fallback is only logged, and the method still goes on
                                // to the client-response call.
                                if (!eventHubResponse.IsSuccessStatusCode)
                                {
                                    Logger?.Error(new LogMessage() { Message = string.Format("MessageSync second call failed: {0}", eventHubResponse.Content.ReadAsStringAsync().Result), MethodBase = MethodBase.GetCurrentMethod() });
                                }
                            }
                        }
                    }
                }

                // Any non-empty endpoint response leads here, whether or not either Event Hub send
                // succeeded.
                if (!string.IsNullOrEmpty(strResults))
                {
                    // The first endpoint is read again to get its client-response base URL, and an
                    // empty JSON list throws here.
                    Torritix.D3.Azure.Entities.EndPointInfo epInfo = JsonConvert.DeserializeObject<List<Torritix.D3.Azure.Entities.EndPointInfo>>(strResults).First();

                    // This client puts request.Hash in the D3Hmac header instead of a freshly
                    // computed HMAC, and reuses the same API key.
                    using (HttpClient clientResponseClient = HttpHelper.MakeClient(epInfo.GetClientResponseURL, apiKeyConfig.Value, request.Hash, timeOut))
                    {                            

                        // The relative path comes from app settings, and the request object itself
                        // is posted as JSON.
                        string getClientResponsePath = ConfigurationManager.AppSettings[Constants.GetClientResponse.GetClientResponsepath];
                        data = await clientResponseClient.PostAsJsonAsync(getClientResponsePath, request).ConfigureAwait(false);
                        // Only a success status assigns Entity here. Otherwise Entity is left as
                        // RulesetResult created it rather than set to the empty list.
                        if (data.IsSuccessStatusCode)
                        {
                            // The body must be a JSON array of envelopes, and .Result blocks on
                            // the read.
                            List<ServerMessageEnvelope> dataWrapper = data.Content.ReadAsAsync<List<ServerMessageEnvelope>>().Result;
                            result.Entity = dataWrapper;
                        }

                        var restResults = JsonConvert.SerializeObject(result);

                        return result;
                    }
                }
                else
                {
                    Logger.Debug(new LogMessage() { Message = "EndPointInfo is null.", MethodBase = MethodBase.GetCurrentMethod() });
                    result.Entity = response;
                    return result;
                }
            }

        }

        /// <summary>
        ///     Converts the specified wrapper.
        /// </summary>
        /// <returns>System.Collections.Generic.IEnumerable&lt;ServerMessageEnvelope&gt;.</returns>
        private static IEnumerable<ServerMessageEnvelope> Convert(MessageSyncResponseDataWrapper wrapper)
        {
            // Each wrapper item carries an envelope as a JSON string, which is parsed and added in
            // the wrapper's order. The output therefore has one envelope per item.
            List<ServerMessageEnvelope> returnValue = new List<ServerMessageEnvelope>();

            foreach (var serverMessageEnvelope in wrapper.Value)
            {
                ServerMessageEnvelope envelope = JsonConvert.DeserializeObject<ServerMessageEnvelope>(serverMessageEnvelope.ServerMessageEnvelope);
                returnValue.Add(envelope);
            }

            return returnValue;
        }

        /// <summary>
        ///     Retrieves the envelopes from the envelope server.
        /// </summary>
        /// <returns>Task&lt;HttpResponseMessage&gt;.</returns>
        private async Task<HttpResponseMessage> RetrieveEnvelopesAsync(Uri envelopeServer, MediaTypeWithQualityHeaderValue header)
        {
            // Each call makes a new client with only the given Accept header. It sends the GET to
            // envelopeServer itself, and the client is disposed once the response has arrived.
            using (HttpClient client = new HttpClient())
            {
                client.BaseAddress = envelopeServer;
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(header);
                return await client.GetAsync(envelopeServer).ConfigureAwait(false);
            }
        }
    }
}
