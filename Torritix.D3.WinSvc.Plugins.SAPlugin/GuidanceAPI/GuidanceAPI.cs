/*
 * Talks to the remote guidance service over HTTPS. GuidanceAPI's constructor forces TLS 1.2 and
 * picks up a system proxy if one is found. With BaseURL and AuthToken set, RequestGuidance starts
 * a job for a service tag and GetRequestedGuidance reads back its JSON result. Both calls give the
 * server validator the base URL and check it before sending, and turn error status codes into
 * WebException. GuidanceAPIConnection builds the Basic credential and base URL in the form these
 * calls use.
 */
using System;
using System.ComponentModel.Composition;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using static Torritix.D3.Core.Constants;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.ServerValidation;
using Newtonsoft.Json;

namespace Torritix.D3.WinSvc.Plugins.SAPlugin.GuidanceAPI
{
    /// <summary>
    /// BaseURL must end with a slash, because request paths are appended to it directly.
    /// </summary>
    public interface IGuidanceAPI
    {
        string BaseURL { get; set; }
        string AuthToken { get; set; }

        Task RequestGuidance(string serviceTag, string locale);
        Task<string> GetRequestedGuidance(string serviceTag);
    }

    [Export(typeof(IGuidanceAPI))]
    [Export(typeof(GuidanceAPI))]
    internal class GuidanceAPI : IGuidanceAPI
    {
        private readonly IRegistryHelper _registryHelper;
        private readonly IServerValidator _serverValidator;

        /// <summary>
        /// This client, built with the proxy-aware handler, is used by RequestGuidance and
        /// GetRequestedGuidance.
        /// </summary>
        private readonly HttpClient _client;
        private readonly HttpClientHandler _clientHandler;
        private WebProxy _proxy;

        private const string DesiredRequestGuidanceReturnError = "Debug_DesiredRequestGuidanceReturn";
        private const string DesiredGetRequestedGuidanceReturnError = "Debug_DesiredGetRequestedGuidanceReturn";


        [ImportingConstructor]
        public GuidanceAPI(IRegistryHelper registryHelper, IServerValidator serverValidator )
        {
            this._registryHelper = registryHelper;
            this._serverValidator = serverValidator;
            // This sets the protocol for the whole process through ServicePointManager, not only
            // for this class's requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Proxy config: OOTB
            if (EnableProxy())
            {
                // EnableProxy runs first because it fills _proxy, which this handler then uses.
                _clientHandler = new HttpClientHandler
                {
                    Proxy = _proxy,
                };
            }
            else
            {
                _clientHandler = new HttpClientHandler();
            }

            _client = new HttpClient(_clientHandler);

        }

        public string BaseURL { get; set; }
        public string AuthToken { get; set; }

        /// <summary>
        /// Looks up the system proxy while impersonating, and again under the service's own
        /// identity if RunImpersonated reports failure. Any exception returns false, leaving the
        /// handler without a proxy.
        /// </summary>
        private bool EnableProxy()
        {
            Uri proxyUri = null;

            try
            {
                if (!ImpersonationHelper.RunImpersonated(() =>
                {
                    proxyUri = NetworkHelper.GetSystemProxy("http://updater.example/noauth/pingURL");
                }, "Getting Proxy"))
                {
                    // Find OOTB Proxy
                    proxyUri = NetworkHelper.GetSystemProxy("http://updater.example/noauth/pingURL"); //Internet facing URL  
                }

                if (proxyUri != null)
                {
                    // The second argument makes local addresses bypass the proxy.
                    var proxy = new WebProxy(proxyUri, true);
                    _proxy = proxy;

                    return true;
                }
                
            }
            catch (Exception)
            {
            }
            return false;
        }
        
        /// <summary>
        /// Builds the request, validates the server, then sends. 201 Created is success. 400 throws
        /// with the response body as the message, and 409 means a request for this tag already
        /// exists. Any other code passes only if EnsureSuccessStatusCode accepts it, so another 2xx
        /// such as 200 also returns normally.
        /// </summary>
        public async Task RequestGuidance(string serviceTag, string locale)
        {
            var requestBody =
                "{\n" +
                "  \"ServiceTag\": \"" + serviceTag + "\",\n" +
                "  \"Locale\": \"" + locale + "\"\n" +
                "}";

            var request =
                new HttpRequestMessage(HttpMethod.Post, BaseURL + "request-guidance")
                {  
                    Content = new StringContent(requestBody)
                    {
                        Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                    }
                };
            // AuthToken must already be Base64, as GetAuthToken produces.
            request.Headers.Add("Authorization", "Basic " + AuthToken);

            // The validator gets the current base URL right before the check, so a changed BaseURL
            // is validated too.
            _serverValidator.SwaBaseUrl = BaseURL;
            if (! _serverValidator.ValidateSwa())
            {
                throw new WebException("Failed Certificate Validation", WebExceptionStatus.SecureChannelFailure);
            }

            using (var response = await _client.SendAsync(request))
            {
                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.BadRequest:
                        throw new WebException(await response.Content.ReadAsStringAsync());
                    case System.Net.HttpStatusCode.Conflict:
                        throw new WebException("Conflict - Guidance Request Already Exists for ServiceTag", WebExceptionStatus.ProtocolError);
                    case System.Net.HttpStatusCode.Created:
                        break;
                    default:
                        response.EnsureSuccessStatusCode();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the raw JSON text of the job's result for the caller to deserialize. 200 and 204
        /// both return, and 204 gives an empty string. 404 means no job exists for the tag, and 417
        /// means the job is not finished yet.
        /// </summary>
        public async Task<string> GetRequestedGuidance(string serviceTag)
        {    
            var url = BaseURL + "servicetag/" + serviceTag + "/get-requested-guidance";
            var responseContent = string.Empty;

            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(url),
                Headers =
                {
                    {"Authorization", "Basic " + AuthToken}
                }
            };
            _serverValidator.SwaBaseUrl = BaseURL;
            if (!_serverValidator.ValidateSwa())
            {
                throw new WebException("Failed Certificate Validation", WebExceptionStatus.SecureChannelFailure);
            }

            using (var response = await _client.SendAsync(request))
            {
                // The body is read before the status switch, so it is available to every case that
                // returns.
                responseContent = await response.Content.ReadAsStringAsync();

                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.BadRequest:
                        throw new WebException(await response.Content.ReadAsStringAsync()); 
                    case System.Net.HttpStatusCode.NotFound:
                        throw new WebException("Not Found -Guidance Request Job does not exist for ServiceTag", WebExceptionStatus.ProtocolError);
                    case System.Net.HttpStatusCode.ExpectationFailed:
                        throw new WebException("Expectation Failed - Guidance Request Job is not Complete", WebExceptionStatus.ProtocolError); 
                    case System.Net.HttpStatusCode.OK: 
                        break; 
                    case System.Net.HttpStatusCode.NoContent: 
                        break; 
                    default:
                        response.EnsureSuccessStatusCode();
                        break;
                }
            }

            return await Task.FromResult<string>(responseContent);
        }
    }

    /// <summary>
    /// CreateConnection must be called first; until then AuthToken and BaseUrl are null.
    /// </summary>
    public interface IGuidanceAPIConnection
    {
        void CreateConnection();
        string AuthToken { get; } 
        string BaseUrl { get; } 
    }

    [Export(typeof(IGuidanceAPIConnection))]
    [Export(typeof(GuidanceAPIConnection))]
    public class GuidanceAPIConnection : IGuidanceAPIConnection
    {
        #region Properties

        public string AuthToken { get; set; }
        public string BaseUrl { get; set; }
        private string _userName;
        private string _password;
        private readonly IWin32Logging _logger;
        private readonly IRegistryHelper _registryHelper;

        [ImportingConstructor]
        public GuidanceAPIConnection(IWin32Logging logger, IRegistryHelper registryHelper)
        {
            this._logger = logger;
            this._registryHelper = registryHelper;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Fills the credentials first, because AuthToken is derived from them.
        /// </summary>
        public void CreateConnection() 
        { 
            _userName = "<USERNAME>";
            _password = "<PASSWORD>";
     
            AuthToken = GetAuthToken();
            BaseUrl = GetConnectionString();
        }

        /// <summary>
        /// Returns the Base64 of the ASCII text user:password, the HTTP Basic credential form.
        /// Non-ASCII characters become question marks.
        /// </summary>
        string GetAuthToken() 
        { 
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(this._userName + ":" + this._password)); 
        }

        /// <summary>
        /// Returns the production base URL constant, or the one Debug_UseSWAServerEnv names, and logs
        /// it at Info level.
        /// </summary>
        public string GetConnectionString() 
        {
            string baseUrl = GuidanceConstants.SWABaseUrl; 

            switch (_registryHelper.GetSetting(GuidanceConstants.ConfigKey.Debug_UseSWAServerEnv, string.Empty).ToUpperInvariant())
            {
                case "TEST":
                    baseUrl = GuidanceConstants.SWABaseUrlTest;
                    break;
                case "DEV":
                    baseUrl = GuidanceConstants.SWABaseUrlDev;
                    break;
                case "LOCALMOCK":
                    baseUrl = GuidanceConstants.SWABaseUrlLocalMock;
                    break;
            }

            _logger.Info(new LogMessage()
                             {
                                 Message = "Connecting to Service URL: " + baseUrl,
                                 MethodBase = MethodInfo.GetCurrentMethod()
                             });
            
            return baseUrl;
        }


        #endregion

    }


}
