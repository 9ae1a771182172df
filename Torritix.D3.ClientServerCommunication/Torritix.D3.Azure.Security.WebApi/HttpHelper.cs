/*
 * Creates HttpClient instances for D3 service calls and Event Hub REST posts, and reads the D3
 * API-key and HMAC headers back out of request headers. Both factories route through the system
 * proxy with the current user's default credentials and ask for JSON. MakeClient adds the two
 * custom headers when they are given, plus a base address and a timeout. MakeHttpClientForEventHub
 * instead puts the token in Authorization and leaves the base address and timeout at their
 * defaults.
 */
using System;
using System.Linq;

namespace Torritix.D3.Azure.Security.WebApi
{
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;

    /// <summary>
    /// Class HttpHelper.
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// The authorization header name
        /// </summary>
        public const string AUTHORIZATIONHEADERNAME = "D3AuthorizationKey";
        /// <summary>
        /// The hmac header name
        /// </summary>
        public const string HMACHEADERNAME = "D3Hmac";

        /// <summary>
        /// Gets the header API key.
        /// </summary>
        /// <param name="headers">The headers.</param>
        /// <returns>System.String.</returns>
        public static string HeaderApiKey(HttpRequestHeaders headers)
        {
            string apiKey = string.Empty;

            // The Contains check guards the nested FirstOrDefault calls, so a missing header or
            // null headers yield an empty string. Otherwise the first value of the first matching
            // header is returned.
            if (headers != null && headers.Contains(AUTHORIZATIONHEADERNAME))
            {
                apiKey = headers.Where(header => header.Key.ToLower() == AUTHORIZATIONHEADERNAME.ToLower()).Select(m => m.Value).FirstOrDefault().FirstOrDefault();
            }

            return apiKey;
        }

        /// <summary>
        /// Gets the header hmac.
        /// </summary>
        /// <param name="headers">The headers.</param>
        /// <returns>System.String.</returns>
        public static string HeaderHmac(HttpRequestHeaders headers)
        {
            string hmac = string.Empty;

            if (headers != null && headers.Contains(HMACHEADERNAME))
            {
                // This uses the same lookup as HeaderApiKey, applied to the HMAC header.
                hmac = headers.Where(m => m.Key.ToLower() == HMACHEADERNAME.ToLower()).Select(m => m.Value).FirstOrDefault().FirstOrDefault();
            }

            return hmac;
        }

        /// <summary>
        /// Make api client
        /// </summary>
        /// <param name="webSvcEndPoint">The web service end point.</param>
        /// <param name="apiKey">The API key.</param>
        /// <param name="hmac">The hmac.</param>
        /// <returns>HttpClient.</returns>
        public static HttpClient MakeClient(string webSvcEndPoint, string apiKey, string hmac, int timeOut)
        {
            var messageHandler = new WebRequestHandler();
            var systemWebProxy = WebRequest.GetSystemWebProxy();

            // A proxy is set only when the system proxy does not bypass the endpoint. Otherwise
            // the handler keeps its default proxy settings.
            if (!systemWebProxy.IsBypassed(new Uri(webSvcEndPoint)))
            {
                WebProxy proxy = new WebProxy(systemWebProxy.GetProxy(new Uri(webSvcEndPoint)))
                {
                    Credentials = CredentialCache.DefaultCredentials
                };
                messageHandler.Proxy = proxy;
            }

            HttpClient client = new HttpClient(messageHandler);

            // An empty key or HMAC is left off rather than sent as an empty header.
            if (!string.IsNullOrEmpty(apiKey))
            {
                client.DefaultRequestHeaders.Add(AUTHORIZATIONHEADERNAME, apiKey);
            }

            if (!string.IsNullOrEmpty(hmac))
            {
                client.DefaultRequestHeaders.Add(HMACHEADERNAME, hmac);
            }
            


            client.BaseAddress = new Uri(webSvcEndPoint);
            // timeOut counts seconds, so 30 gives a 30-second limit and ServerApi's default of
            // 1000 gives 1000 seconds.
            var timeSpan = new TimeSpan(0, 0, timeOut);
            client.Timeout = timeSpan;
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return client;
        }

        public static HttpClient MakeHttpClientForEventHub(string eventHubUri, string token)
        {
            var messageHandler = new WebRequestHandler();

            // The proxy is taken from a throwaway HttpWebRequest for the URI, and its credentials
            // are set to the current user's.
            IWebProxy systemProxy = ((HttpWebRequest)WebRequest.Create(eventHubUri)).Proxy;

            systemProxy.Credentials = CredentialCache.DefaultCredentials;
            messageHandler.Proxy = systemProxy;

            var httpClient = new HttpClient(messageHandler);
            // The token is added without header validation so that the string is sent exactly as
            // given.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return httpClient;
        }
    }
}
