/*
 * Wraps a single HttpClient bound to one base URL. Each public call only picks an HTTP method, a
 * relative path and an optional body, then hands them to Send. Send runs the whole exchange
 * synchronously and parses the response body as JSON into the caller's return type. The base URL
 * should end in a slash: against a base without one, a relative path replaces the base's last path
 * segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using ClientContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Torritix.CDA.ClientServices.Contracts;
using Torritix.CDA.DigitalFulfillment.Contracts;
using Torritix.CDA.Entitlement.Contracts.Enums;
using Torritix.CDA.Entitlement.Contracts.Models;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.ServerValidation;
using Torritix.D3.WinSvc.Plugins.CirrusPlugin.Contracts;

namespace Torritix.D3.WinSvc.Plugins.CirrusPlugin.Fulfillment.Client
{
    /// <summary>
    /// The fulfilment calls as plain HTTP with JSON bodies (enums as names) below the base URL.
    /// Every request carries the device's service tag plus (X-Torritix-STP) and the plug-in's
    /// version (X-Torritix-CirrusClientVersion); a status other than 2xx throws. Before each call
    /// the server at the base URL is validated (ValidateCirrus); a failed check throws and nothing
    /// is sent.
    /// </summary>
    public class FulfillmentConnection : IFulfillmentConnection
    {
        /// <summary>
        /// One shared instance is used both to write request bodies and to read responses, so enums
        /// travel as names in both directions.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
        private readonly HttpClient _client;
        private readonly IServerValidator _serverValidator;

        public FulfillmentConnection(string baseUrl, IServerValidator serverValidator)
        {
            _serverValidator = serverValidator;
            // A null or relative baseUrl throws here, so a connection only exists with an absolute
            // base address.
            _client = new HttpClient { BaseAddress = new Uri(baseUrl) };
            // A response body larger than this limit makes the send fail instead of being
            // buffered.
            _client.MaxResponseContentBufferSize = CirrusConstants.BindingMaxBufferSize;
        }

        public List<EntitlementDTO> GetEntitlements()
        {
            return Send<List<EntitlementDTO>>(HttpMethod.Get, "fulfillment/entitlements", null);
        }

        public EnumRequestStatus RequestDownload(int entitlementId)
        {
            return Send<EnumRequestStatus>(HttpMethod.Post, $"fulfillment/entitlements/{entitlementId}/requestdownload", null);
        }

        public bool UpdateDownloadStatus(int entitlementId, EnumDownloadStatus status)
        {
            // The status is sent by its enum name inside a DownloadStatusUpdate object, not as a
            // bare number.
            var body = new StringContent(JsonConvert.SerializeObject(new DownloadStatusUpdate { Status = status }, JsonSettings), Encoding.UTF8, "application/json");
            return Send<bool>(HttpMethod.Post, $"fulfillment/entitlements/{entitlementId}/downloadstatus", body);
        }

        public List<DigitalDownload> GetPendingDownloads()
        {
            return Send<List<DigitalDownload>>(HttpMethod.Get, "fulfillment/downloads/pending", null);
        }

        public void SendLog(Stream log)
        {
            // Disposing the request also disposes this StreamContent and the caller's stream, so
            // log cannot be reused after the call.
            Send<bool>(HttpMethod.Post, "fulfillment/log", new StreamContent(log));
        }

        public AppConfig GetAppConfig()
        {
            return Send<AppConfig>(HttpMethod.Get, "fulfillment/appconfig", null);
        }

        public WorkPendingEnum GetHasWork()
        {
            return Send<WorkPendingEnum>(HttpMethod.Get, "fulfillment/haswork", null);
        }

        private T Send<T>(HttpMethod method, string path, HttpContent content)
        {
            // Set on every call so the shared validator checks this connection's server rather
            // than a URL left by other code.
            _serverValidator.CirrusBaseUrl = _client.BaseAddress.ToString();
            if (!_serverValidator.ValidateCirrus())
            {
                throw new WebException("Failed Certificate Validation", WebExceptionStatus.SecureChannelFailure);
            }

            using (var request = new HttpRequestMessage(method, path) { Content = content })
            {
                request.Headers.Add(CirrusConstants.HttpHeader.ServiceTagPlus, ServiceTagHelper.GetServiceTagPlus());
                request.Headers.Add(CirrusConstants.HttpHeader.ClientVersion, typeof(FulfillmentConnection).Assembly.GetName().Version.ToString());

                // Blocks the calling thread until the response arrives.
                using (var response = _client.SendAsync(request).GetAwaiter().GetResult())
                {
                    // A non-2xx status throws here, before any body is read.
                    response.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), JsonSettings);
                }
            }
        }
    }
}
