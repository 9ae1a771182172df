/*
 * Sends telemetry events that were saved to disk to an Azure Event Hub, enriching each one with
 * device and application profile fields and decrypting its payload on the way. QueueEvent writes
 * each event as a text file under a folder for the API key. SendBatchEvents later drains those
 * files pass by pass: it checks a cached shutdown policy, loads or rebuilds the device profile,
 * and reuses a cached endpoint or fetches one through GetEventHubEndpoint, GetEndPointInfo and the
 * HMAC-signed EndPointInfoGet. It then moves files into a working folder and sends each batch over
 * HTTPS or AMQP in the endpoint's protocol order, deleting sent files or moving them back on
 * failure. State is shared through the static singletons QueueMessageClient._instance,
 * PlatinumBatchOptions._instance and ServicePolicyHelper._shutdownPolicy, and HTTP clients are
 * built with one three-way proxy choice.
 */
using Torritix.Pla.Common.Serialization.Json;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using Torritix.Pla.P1.Common.Security;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Torritix.Pla.SDKPlatformWrapper.Entites;
using Microsoft.Azure.EventHubs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Holds only static helpers and constants, so every call works from its arguments, the files
    /// on disk and the static singletons it reads; there is no per-instance state.
    /// </summary>
    internal class MessageHelper
    {
        private const char Data_Seperator = '|';
        private const string Text_File_Extention = ".txt";
        /// <summary>
        /// Name used both as an HTTP header set by MakeEventHubClient and as the event property or
        /// user property that records which protocol carried an event.
        /// </summary>
        private const string EVENT_SENDING_PROTOCOL_KEY = "PROTO";
        private const string AMQP_PROTOCOL = "AMQP";
        private const string HTTP_PROTOCOL = "HTTPS";
        /// <summary>
        /// Byte ceiling used both as the maximum size of each EventDataBatch and as the strict
        /// upper bound for a single serialized message in SendBatchEvents and SendEvent; a message
        /// of exactly 256000 bytes is already rejected.
        /// </summary>
        private const int BATCH_MEMORY_SIZE = 256000;
        private const string AUTHORIZATION_HEADER = "Authorization";
        private const string HTTP_EVENT_BATCH_BODY_TAG = "Body";
        /// <summary>
        /// Name and value of an extra user property attached to every event sent through the HTTP
        /// batch path in SendEventViaHttp; the AMQP path never sets it.
        /// </summary>
        private const string AMQP_FAILURE_TAG = "FLAG";
        private const string AMQP_FAILURE_TAG_VALUE = "QUARTZ";
        private const string HTTP_EVENT_USER_PROPERTY_TAG = "UserProperties";
        private const string HTTP_BATCH_SEND_CONTENT_TYPE = "application/vnd.microsoft.servicebus.json";
        /// <summary>
        /// Seconds to wait after each failed HTTP batch upload before the next attempt;
        /// SendEventViaHttp multiplies it by 1000 to get milliseconds.
        /// </summary>
        private const int EVENTHUB_WEBCLIENT_RETRY_INERVAL = 15;


        /// <summary>
        /// Get end point information from telemetry service based on device service tag and service type
        /// </summary>
        /// <param name="webSvcEndPoint"></param>
        /// <param name="apiKey"></param>
        /// <param name="hmac"></param>
        /// <param name="timeOut"></param>
        /// <param name="proxySetting"></param>
        /// <returns>HttpClient</returns>
        private static HttpClient MakeEndpointClient(string webSvcEndPoint, string apiKey, string hmac, int timeOut, ProxySettings proxySetting)
        {
            // The proxy choice is made by MakeHttpClient; this method only adds the headers the
            // endpoint service checks, the API key and the HMAC computed by the caller over the
            // request fields.
            HttpClient webClient = MakeHttpClient(webSvcEndPoint, proxySetting);
            webClient.DefaultRequestHeaders.Add("PlatinumAuthorizationKey", apiKey);
            webClient.DefaultRequestHeaders.Add("PlatinumHmac", hmac);
            webClient.BaseAddress = new Uri(webSvcEndPoint);
            // The timeout is taken as whole seconds, so a configured value of 90 becomes a
            // TimeSpan of 1 minute 30 seconds.
            webClient.Timeout = new TimeSpan(0, 0, timeOut);
            webClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return webClient;
        }

        private static HttpClient MakeEventHubClient(string eventHubUri, EndPointInfo endpoint, int timeOut, ProxySettings proxySetting)
        {
            // Unlike MakeEndpointClient, no BaseAddress is set, so callers must post to the full
            // absolute route.
            HttpClient webClient = MakeHttpClient(eventHubUri, proxySetting);
            webClient.Timeout = new TimeSpan(0, 0, timeOut);
            // TryAddWithoutValidation is used because the token is a raw signature string that the
            // typed Authorization header parser might reject.
            webClient.DefaultRequestHeaders.TryAddWithoutValidation(AUTHORIZATION_HEADER, endpoint.Token);
            webClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            webClient.DefaultRequestHeaders.Add(EVENT_SENDING_PROTOCOL_KEY, HTTP_PROTOCOL);
            return webClient;
        }

        private static HttpClient MakeHttpClient(string requestUri, ProxySettings proxySetting)
        {
            HttpClient webClient = null;
            // There are three cases. With no settings, or with a ready-made IWebProxy in Proxy, a
            // handler is built around either the system proxy for the request URI or that supplied
            // proxy. With settings that have no Proxy object, ValidateProxy must pass and an
            // explicit WebProxy is built from ProxyUri and the credentials. Because ValidateProxy
            // either returns true or throws, a client is returned in each case that completes.
            if (proxySetting == null || proxySetting?.Proxy != null)
            {
                var handler = new HttpClientHandler();
                if ((proxySetting?.Proxy == null))
                {
                    // Asks the platform which proxy it would use for this URI and has it
                    // authenticate as the current Windows user.
                    IWebProxy p = WebRequest.Create(requestUri).Proxy;
                    p.Credentials = CredentialCache.DefaultCredentials;
                    handler.Proxy = p;

                }
                else
                {
                    handler.Proxy = proxySetting.Proxy;
                }
                // Create our HTTP client.
                webClient = new HttpClient(handler); //For SSL Offloading
            }
            else if (ValidateProxy(proxySetting))
            {
                WebProxy webProxy = null;

                // The address string is built from the full string form of ProxyUri followed by a
                // colon and its Port.
                string proxyAddress = string.Format("{0}:{1}", proxySetting.ProxyUri.ToString(), proxySetting?.ProxyUri?.Port);

                NetworkCredential networkCredential =
                    new NetworkCredential(
                                    proxySetting?.Username,
                                    proxySetting?.Password,
                                    proxySetting.Domain);

                // The second WebProxy argument is BypassOnLocal set to false, so local addresses
                // also go through the proxy; default credentials are turned off so only the
                // explicit NetworkCredential is offered.
                webProxy = new WebProxy(proxyAddress, false) { UseDefaultCredentials = false, Credentials = networkCredential };
                webClient = new HttpClient(new HttpClientHandler()
                {
                    Proxy = webProxy,
                    PreAuthenticate = false,
                    UseDefaultCredentials = false
                });
            }
            return webClient;
        }

        /// <summary>
        /// Get end point info from Telemetry service API
        /// </summary>
        /// <param name="endPointRequest"></param>
        /// <param name="configuration"></param>
        /// <returns>string</returns>
        private static string EndPointInfoGet(EndPointInfoRequest endPointRequest, MessageClientConfiguration configuration)
        {
            string EndPointInfoPath = SettingHelper.GetApiPath();
            string responseAsString = null;
            ShutdownPolicy shutdownPolicy = null;
            // The HMAC is computed with the secret key over the same name-value view of the
            // request that is posted, so the service can recompute it from the body it receives.
            string hmac = HmacHelper.GenerateHmac(configuration.SecretKey, endPointRequest.ToNameValueCollection());
            try
            {
                using (HttpClient webClient = MakeEndpointClient(configuration.WebSvcEndPoint, configuration.ApiKey, hmac, configuration.Timeout, configuration.UserProxy))
                {
                    // Blocks on the async calls with .Result; any failure surfaces as an exception
                    // caught below.
                    HttpResponseMessage result = webClient.PostAsJsonAsync(EndPointInfoPath, endPointRequest).Result;
                    responseAsString = result.Content.ReadAsStringAsync().Result;

                    // Non-success handling: 403 carries a shutdown policy in the body, 407 becomes
                    // a ProxySettingException, and every other status, including a 403 whose
                    // policy code is not a disabled code, ends in a WebException.
                    if (!result.IsSuccessStatusCode)
                    {
                        responseAsString = result.Content.ReadAsStringAsync().Result;
                        SDKLogger.Error(string.Format("Getting endpoint info failed with status code {0}-{1}", result.StatusCode, result.ReasonPhrase));

                        if (result.StatusCode == HttpStatusCode.Forbidden)
                        {
                            responseAsString = result.Content.ReadAsStringAsync().Result;
                            // A 403 body is expected to be a ShutdownPolicy JSON object; a body
                            // that deserializes to null gives a ServicePolicyException carrying
                            // the status and reason.
                            shutdownPolicy = JsonConvert.DeserializeObject<ShutdownPolicy>(responseAsString);
                            if (shutdownPolicy == null)
                            {
                                throw new ServicePolicyException(result.StatusCode.ToString(), result.ReasonPhrase);
                            }
                            if (shutdownPolicy != null && shutdownPolicy.ServiceStatusCode == ((int)ServiceDisabledExceptionCode.PermanentDisabled).ToString() || shutdownPolicy.ServiceStatusCode == ((int)ServiceDisabledExceptionCode.TemporaryDisabled).ToString())
                            {
                                //Save Policy object to File System
                                shutdownPolicy.CreatedUtc = DateTime.UtcNow;
                                // The policy's expiry is measured from the local clock. For
                                // example, ShutdownDurationInDays of 3 sets ExpiresUtc to three
                                // days after now, and SendBatchEvents refuses to send until then.
                                shutdownPolicy.ExpiresUtc = DateTime.UtcNow.AddDays(shutdownPolicy.ShutdownDurationInDays);
                                //Save to file system to cache it for offline scenario
                                FileHelper.SaveErrorProfile(QueueMessageClient._instance.Configuration.FolderPath, QueueMessageClient._instance.Configuration.ApiKey, shutdownPolicy);
                                throw new ServiceDisabledException(shutdownPolicy.ServiceStatusCode, shutdownPolicy.ServiceStatusMessage);
                            }
                        }
                        else if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            throw new ProxySettingException(string.Format("{0}:{1}", (int)result.StatusCode, result.ReasonPhrase));
                        }
                        else if (result.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            throw new WebException(string.Format("Status code :{0} Reason : {1}", (int)result.StatusCode, result.ReasonPhrase));
                        }
                        throw new WebException(result.ReasonPhrase, WebExceptionStatus.ReceiveFailure);
                    }
                    // A successful call removes any saved error profile, which ends an earlier
                    // shutdown period as soon as the service answers normally again.
                    FileHelper.RemoveErrorProfile(QueueMessageClient._instance.Configuration.FolderPath, QueueMessageClient._instance.Configuration.ApiKey);
                }
            }
            catch (ProxySettingException)
            {
                // Proxy errors are rethrown as they are, without going through the proxy check
                // below.
                throw;
            }
            catch (Exception ex)
            {
                // Gives the proxy handler the chance to throw a proxy-settings exception in place
                // of the original error; if it returns, the original exception is rethrown with
                // its stack intact.
                InternetProxyExceptionHandler.CheckForAndThrowProxySettingsException(configuration.UserProxy, ex);
                throw;
            }
            return responseAsString;

        }

        /// <summary>
        /// Gets the device profile and builds the two parts of Profile.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>Profile</returns>
        internal static Profile BuildAndSaveProfile(string path)
        {
            string Error = string.Empty;
            Profile profile = null;
            try
            {
                // Profile collection can fail with a platform query exception; it is logged
                // separately so the log tells it apart from file or other failures.
                DeviceProfile deviceProfile = DeviceProfileHelper.GetProfile();

                profile = new Profile
                {
                    Device = deviceProfile,
                    lastSavedDateTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")
                };
                FileHelper.SaveSettings(profile, path);

                SDKLogger.Info("Device profile refreshed");
            }
            catch (SDKPlatformWrapper.Exceptions.DeviceProfileQueryException wex)
            {
                SDKLogger.Error("Building Device Profile: WMI exception", wex);
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Building Device Profile", ex);
            }
            // Returns null when collection or saving fails, because every exception is logged and
            // swallowed; callers such as SendBatchEvents must check for null.
            return profile;
        }

        /// <summary>
        /// Reads the device application id from the application file
        /// </summary>
        /// <param name="apiKey"></param>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        internal static Guid GetDeviceApplicationId(string apiKey, string folderPath = null)
        {
            string Error = string.Empty;
            Guid deviceApplicationId = Guid.Empty;
            string rootFolder = SettingHelper.GetFolderPath(folderPath);
            // The application file path is root folder, then the key's subfolder, then a file
            // named after the API key with the application extension; for a key K that is
            // root/sub/K followed by that extension.
            return FileHelper.GetDeviceApplicationIdFromFile(rootFolder + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey) + Path.DirectorySeparatorChar + apiKey + SettingHelper.GetApplicationFileExtention());
        }

        /// <summary>
        /// Get end point information from telemetry service based on device service tag and service type
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="deviceId"></param>
        /// <param name="geoId"></param>
        /// <returns>List<EndPointInfo></returns>
        internal static List<EndPointInfo> GetEndPointInfo(MessageClientConfiguration configuration, string deviceId, string geoId)
        {
            string Error = string.Empty;
            List<EndPointInfo> endPointInfos = null;
            try
            {
                // A fresh random Entropy value is set on each request, so two requests for the
                // same serial number and geo ID still differ in their signed fields.
                var endPointReq = new EndPointInfoRequest
                {
                    Entropy = HmacHelper.MakeRandomString(),
                    SerialNumber = deviceId,
                    GeoID = geoId
                };
                HmacHelper.GenerateHmac(configuration.SecretKey, endPointReq.ToNameValueCollection());
                // EndPointInfoGet does its own HMAC signing and returns the raw JSON body, which
                // is expected to be an array of endpoint objects.
                var endPointResult = EndPointInfoGet(endPointReq, configuration);
                {
                    endPointInfos = JsonConvert.DeserializeObject<List<EndPointInfo>>(endPointResult);
                    // Sorts ascending by Priority, so the lowest number comes first; with
                    // priorities 2 and 1 the entry with 1 is what GetEventHubEndpoint picks
                    // through FirstOrDefault.
                    endPointInfos.Sort((EndPointInfo a, EndPointInfo b) => { return a.Priority.CompareTo(b.Priority); });
                }

            }
            catch (ProxySettingException)
            {
                throw;
            }
            catch (ServicePolicyException)
            {
                throw;
            }
            catch (WebException)
            {
                throw;
            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            return endPointInfos;
        }

        /// <summary>
        /// Creates Profile JSON.
        /// </summary>
        /// <param name="deviceProfile"></param>
        /// <param name="applicationProfile"></param>
        /// <returns>List<JsonFieldItem></returns>
        internal static List<JsonFieldItem> GetProfilesJsonList(DeviceProfile deviceProfile, ApplicationProfile applicationProfile)
        {
            // Builds the fields added to every outgoing event, in a fixed order; these are merged
            // into the event JSON by MessageTransformer.JsonAddUpdate in both SendBatchEvents and
            // BuildMessage.
            var fields = new List<JsonFieldItem>();

            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.ST, deviceProfile.ServiceTag);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.SN, deviceProfile.SerialNumber);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.MFR, deviceProfile.Manufacturer);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.PN, deviceProfile.Model);
            // These lines dereference OsProfile, so a device profile without OS data makes this
            // method throw.
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.OSVer, deviceProfile.OsProfile.OsVersion);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.OSSku, deviceProfile.OsProfile.OSSKU);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.LC, deviceProfile.OsProfile.OsLanguage);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.GeoId, deviceProfile.OsProfile.GeoId);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.OCD, deviceProfile.OsProfile.OobeDate);
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.AppKey, applicationProfile.ApplicationKey);
            // The device application ID is sent in Guid string form, for example
            // "00000000-0000-0000-0000-000000000000" for Guid.Empty.
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.DAID, applicationProfile.DeviceApplicationId.ToString());
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.AppVersion, applicationProfile.ApplicationVersion);
            // The schema version comes from SettingHelper and is the same for every event sent in
            // this process.
            MessageTransformer.FieldsUpdate(fields, JsonFieldConstants.SV, SettingHelper.GetSchemaVersion());

            return fields;
        }

        private static bool ValidateProxy(ProxySettings proxy)
        {
            // Fails for a missing settings object, a missing ProxyUri, or an empty or whitespace
            // URI string; the method never returns false, so a caller's else branch only runs when
            // the proxy is usable.
            if (string.IsNullOrEmpty(proxy?.ProxyUri?.ToString()) || string.IsNullOrWhiteSpace(proxy?.ProxyUri?.ToString()))
            {
                throw new ProxySettingException("Invalid Proxy Configuration.");
            }
            return true;
        }

        /// <summary>
        /// Save a local file for queue event
        /// </summary>
        /// <param name="eventJson"></param>
        /// <param name="apiKey"></param>
        /// <param name="path"></param>
        /// <returns>void</returns>
        internal static void QueueEvent(string eventJson, string apiKey, string path)
        {
            // Each step writes its name into track before running, so the error log names the step
            // that failed.
            string track = string.Empty;
            try
            {
                track = "Get Root FolderPath";
                string FilePath = SettingHelper.GetFolderPath(path) + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey);

                track = "Get Event unique ID";
                // The event's EUID field is read from the JSON and used in the file name, so
                // events stored in the same minute get distinct files.
                string idstring = MessageTransformer.ValueFromFields(MessageTransformer.MessageToFields(eventJson), JsonFieldConstants.EUID);

                track = "Get current date time in UTC";
                DateTime dateTemp = DateTime.UtcNow;

                track = "Build file name and folder path";
                // The file goes into a folder for the UTC date under the key's folder and is named
                // hour, minute, EUID, then .txt. The "hh" pattern is a 12-hour clock, so 14:05 UTC
                // gives the prefix "0205".
                string fileName = FilePath + Path.DirectorySeparatorChar + dateTemp.Date.ToString(FileHelper.Date_Folder_Format)  + Path.DirectorySeparatorChar + dateTemp.ToString("hhmm") + idstring + Text_File_Extention;
                track = "Save message file";
                // VerifyAndSaveFile receives the key folder and MaxStoredMessages from the global
                // batch options, so the stored-message cap is applied at save time.
                FileHelper.VerifyAndSaveFile(FilePath, PlatinumBatchOptions._instance.MaxStoredMessages, fileName, eventJson);

            }
            catch (FolderPathException pathex)
            {
                SDKLogger.Error("Queue Event-" + track, pathex);
                // Folder path problems are the only errors passed to the caller; every other
                // failure is logged and the event is dropped without an exception.
                throw;
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Queue Event:" + track, ex);
            }
        }

        /// <summary>
        /// Get end point information from telemetry service based on device service tag and service type
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="profile"></param>
        /// <returns>EndPointInfo</returns>
        internal static EndPointInfo GetEventHubEndpoint(MessageClientConfiguration configuration, Profile profile)
        {
            string Error = string.Empty;
            try
            {
                // Takes the first endpoint after sorting by ascending Priority.
                var endpointInfo = GetEndPointInfo(configuration, profile.Device.SerialNumber, profile.Device.OsProfile.GeoId).FirstOrDefault();
                // The token lifetime is the server's Expires minus Created, and expiry is then
                // re-based on the local clock. For example, Created 10:00 and Expires 11:00 give a
                // 1 hour TTL, so ExpiresUtc becomes local UtcNow plus 1 hour, whatever the server
                // clock says.
                endpointInfo.TokenTimeToLive = (endpointInfo.ExpiresUtc - endpointInfo.CreatedUtc);
                endpointInfo.ExpiresUtc = DateTime.UtcNow.Add(endpointInfo.TokenTimeToLive);
                return endpointInfo;
            }
            catch (Exception ex)
            {
                // Every failure is tagged with the offline marker key in Exception.Data.
                // SendBatchEvents' final catch rethrows only exceptions that carry this marker, so
                // endpoint failures reach its caller.
                ex.Data.Add(SettingHelper.GetOfflineExceptionName(), true);
                throw;
            }
        }

        /// <summary>
        /// Gets the event hub client.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        private static EventHubClient GetEventHubClient(EndPointInfo endpoint)
        {
            string Error = string.Empty;
            try
            {
                // The entity path targets a publisher endpoint, EventHubName/Publishers/Publisher,
                // and the SAS token and its TTL come from the endpoint info.
                EventHubsConnectionStringBuilder connectionStringBuilder = new EventHubsConnectionStringBuilder(new Uri(endpoint.NamespaceUrl), endpoint.EventHubName + "/Publishers/" + endpoint.Publisher, endpoint.Token, endpoint.TokenTimeToLive);
                // The token is also set as the builder's SharedAccessSignature, so the connection
                // string built from it carries the token directly.
                connectionStringBuilder.SharedAccessSignature = endpoint.Token;
                return EventHubClient.CreateFromConnectionString(connectionStringBuilder.ToString());
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Send saved error events in batches
        /// Event message ID is used as request CorrelationId
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="path"></param>
        /// <param name="batchSize"></param>
        /// <param name="helper"></param>
        /// <returns>void</returns>
        internal static void SendBatchEvents(MessageClientConfiguration configuration, string path, int batchSize, DecryptionHelper helper)
        {
            // One CorrelationId is created per call and attached to every log entry, tying
            // together all passes and files handled in this run; SentType marks them as
            // store-and-forward sends.
            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                { "CorrelationId", Guid.NewGuid().ToString() },
                { "SentType", EventSentType.StoreAndFwd.ToString() }
            };
            string track = string.Empty;
            string Error = string.Empty;
            Profile profile = null;
            EndPointInfo endpoint = null;
            int retryCount = 0;
            // temporaryArchiveFileList holds the file names placed in the current batch, which are
            // deleted after a successful send. messagesToSend holds the same events as strings for
            // the HTTP path. unquaifiredList collects files that could not be read or were too
            // large, and those are deleted at the end of each pass.
            List<string> temporaryArchiveFileList = new List<string>();
            List<string> messagesToSend = new List<string>();
            List<string> unquaifiredList = new List<string>();
            // Starts true so the profile is rebuilt when the key folder does not exist; it becomes
            // false only when a saved profile is read.
            bool enableRead = true;
            EventHubClient eventHubClient = null;
            // Default protocol order, HTTPS first and then AMQP; it is replaced below only when
            // the endpoint supplies an order with at least one known protocol.
            List<string> protocolOrder = new List<string>() { HTTP_PROTOCOL, AMQP_PROTOCOL };
            EventDataBatch batch = new EventDataBatch(maxSizeInBytes: BATCH_MEMORY_SIZE);
            try
            {
                track = "Build File Paths";
                // All event files live under path plus the key's subfolder, and the working folder
                // for in-flight files sits inside that folder.
                string rootFolder = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(configuration.ApiKey);
                string workingFolder = rootFolder + Path.DirectorySeparatorChar + SettingHelper.GetWorkingFolderName();
                {
                    // Probes for a single file so that, with nothing queued, no policy is loaded,
                    // no profile is built and no network call is made.
                    var nextBatch = FileHelper.GetNextEventFileDetails(1, rootFolder);

                    var hasEvents = nextBatch.Count() > 0;

                    if (hasEvents)
                    {
                        EndPointInfo tempEndPointInfo = null;

                        track = "Load Shutdown Policy";
                        //Initial shutdown policy settings, if not expired, we need not send the events
                        ServicePolicyHelper.LoadShutdownPolicy(QueueMessageClient._instance.Configuration.FolderPath);
                        // A saved shutdown policy that has not expired stops the send before any
                        // file is moved.
                        if (ServicePolicyHelper._shutdownPolicy != null && !ServicePolicyHelper._shutdownPolicy.HasExpired)
                        {
                            throw new ServiceDisabledException(ServicePolicyHelper._shutdownPolicy.ServiceStatusCode, ServicePolicyHelper._shutdownPolicy.ServiceStatusMessage);
                        }

                        string settingsFile = rootFolder + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();
                        track = "Get Device Profile";
                        // The saved profile in the settings file is used when it can be read;
                        // otherwise the profile is rebuilt and saved.
                        if (FileHelper.DirectoryExists(rootFolder))
                        {
                            track = "Get Settings File Data";
                            profile = FileHelper.GetDeviceProfileFromFile(settingsFile);
                            if (profile == null)
                                enableRead = true;
                            else
                                enableRead = false;

                        }
                        if (enableRead)
                        {
                            track = "Building device profile";
                            profile = BuildAndSaveProfile(settingsFile);
                        }

                        track = "Validate Device Profile";
                        // BuildAndSaveProfile returns null on failure, and that case is caught
                        // here. The plain Exception thrown carries no offline marker, so the final
                        // catch logs it and the method returns without error.
                        if (profile == null || profile.Device == null)
                        {
                            throw new Exception("Device Profile is not valid");
                        }

                        track = "Build Application Profile";
                        ApplicationProfile applicationProfile =
                            new ApplicationProfile
                            {
                                DeviceApplicationId = GetDeviceApplicationId(configuration.ApiKey, path),
                                ApplicationKey = configuration.ApiKey,
                                ApplicationVersion = configuration.ApplicationVersion
                            };

                        //Auth process
                        //Get endpoints from telemetry service
                        //Pick an endpoint if the endpoint is valid (not expired)
                        var endpointProfile = rootFolder + Path.DirectorySeparatorChar + SettingHelper.GetEventHubProfileName();
                        track = "Read Event Hub Endpoint";
                        // The endpoint is cached in a file under the key folder. A cached endpoint
                        // that has not expired is reused; otherwise a new one is fetched and
                        // written back, so the next call can skip the service.
                        if (FileHelper.FileExists(endpointProfile))
                        {
                            endpoint = FileHelper.GetEndPointInfoFromFile(endpointProfile);
                        }
                        track = "Validate Event Hub Endpoint";
                        if (endpoint != null && !endpoint.HasExpired)
                        {
                            tempEndPointInfo = endpoint;
                        }
                        else
                        {
                            //Get from web api
                            SDKLogger.Info(properties, "Event hub token expired.");
                            track = "Get Event Hub Endpoint";
                            endpoint = GetEventHubEndpoint(configuration, profile);
                            FileHelper.SaveEndPointDataFile(endpointProfile, endpoint);
                            tempEndPointInfo = endpoint;

                        }

                        // skip endpoints that are having invalid protocols

                        if (!string.IsNullOrEmpty(tempEndPointInfo.ProtocolOrder) && !string.IsNullOrWhiteSpace(tempEndPointInfo.ProtocolOrder))
                        {
                            var orderList = tempEndPointInfo.ProtocolOrder.Split(',').ToList();
                            List<string> compatibleProtocols = new List<string>();
                            foreach (var protocol in orderList)
                            {
                                if (protocolOrder.Contains(protocol.ToUpper()))
                                {
                                    compatibleProtocols.Add(protocol);
                                }
                            }
                            if (compatibleProtocols.Count > 0)
                            {
                                protocolOrder = orderList;
                            }
                        }

                        // The working folder must exist before files are moved in; files there are
                        // the ones claimed by the current pass.
                        SecureFileHelper.CreateSecureDirectory(workingFolder);

                        do
                        {
                            // A fresh batch and event list are created each pass, so size limits
                            // apply per pass and events already sent are not resent.
                            batch = new EventDataBatch(maxSizeInBytes: BATCH_MEMORY_SIZE);
                            List<EventData> eventsList = new List<EventData>();
                            track = "Get next event details for sending";
                            // Takes up to batchSize file names relative to the key folder; they
                            // can include the date subfolder written by QueueEvent.
                            var nextTelemetryBatch = FileHelper.GetNextEventFileDetails(batchSize, rootFolder);
                            track = "Get next events messages";
                            List<string> eventUIDList = new List<string>();

                            if (nextTelemetryBatch != null && nextTelemetryBatch.Count > 0)
                            {
                                foreach (var nextFile in nextTelemetryBatch)
                                {
                                    //Prepare the event data to be sent to event Hub
                                    try
                                    {
                                        track = "Build File Path";
                                        string eventFile = rootFolder + Path.DirectorySeparatorChar + nextFile;
                                        string workingEventFile = workingFolder + Path.DirectorySeparatorChar + nextFile;
                                        track = "Check if file can be deleted by current user";
                                        // Creates the matching subfolder inside the working folder
                                        // so the move keeps the relative path.
                                        new FileInfo(workingEventFile).Directory.Create();
                                        //Move files from archived to working directory
                                        File.Move(eventFile, workingEventFile);
                                        track = "get encrypted message from file";
                                        SecureString message = FileHelper.GetEncryptedMessageFromFile(workingEventFile);
                                        // An empty message adds nothing to any list, so its file
                                        // is neither sent nor cleaned up in this pass.
                                        if (message.Length > 0)
                                        {
                                            track = "Check decryption requirement";
                                            var eventJsonFields = MessageTransformer.MessageToSecureFields(message);
                                            message.Dispose();
                                            bool isEncryptionSupported = false;
                                            // Both flags default to false when the field is
                                            // missing or not a valid boolean, because TryParse
                                            // sets its out value to false on failure.
                                            bool.TryParse(MessageTransformer.ValueFromFields(eventJsonFields, JsonFieldConstants.IsEncryptionSupported), out isEncryptionSupported);
                                            bool isComplexEvent;
                                            bool.TryParse(MessageTransformer.ValueFromFields(eventJsonFields, JsonFieldConstants.IsComplexEvent), out isComplexEvent);

                                            track = "Refine eventJson";
                                            // The two flags and isEvEmpty are local markers, so
                                            // they are removed before sending.
                                            eventJsonFields = MessageTransformer.RemoveField(eventJsonFields, JsonFieldConstants.IsEncryptionSupported);
                                            eventJsonFields = MessageTransformer.RemoveField(eventJsonFields, JsonFieldConstants.IsComplexEvent);
                                            //Removing this to use as local variable
                                            eventJsonFields = MessageTransformer.RemoveField(eventJsonFields, JsonFieldConstants.isEvEmpty);

                                            track = "Update Event sent time";
                                            // ESTS is overwritten with the actual send time in
                                            // FileHelper's date-time format, so a resend after a
                                            // failure carries the later time.
                                            MessageTransformer.FieldsUpdate(eventJsonFields, JsonFieldConstants.ESTS, DateTime.UtcNow.ToString(FileHelper.Date_Time_Format));

                                            var eventValue = MessageTransformer.ValueFromFields(eventJsonFields, JsonFieldConstants.EV);

                                            // Complex events hold a nested field set, and each
                                            // non-blank value is decrypted on its own, with blank
                                            // ones set to empty strings. A simple event's whole EV
                                            // value is decrypted only when it is marked as
                                            // encrypted. Without a helper, the value is sent as
                                            // stored in both cases.
                                            if (isComplexEvent)
                                            {
                                                if (helper != null)
                                                {
                                                    track = "Decrypt eventJson";
                                                    var individualEventFileds = MessageTransformer.EventValueToFields(eventValue);
                                                    foreach (var field in individualEventFileds)
                                                    {
                                                        string decryptedValue = string.Empty;
                                                        if (!string.IsNullOrWhiteSpace(field.Value))
                                                        {
                                                            decryptedValue = helper.Decrypt(field.Value);
                                                        }
                                                        MessageTransformer.FieldsUpdate(individualEventFileds, field.Name, decryptedValue);
                                                    }
                                                    eventValue = MessageTransformer.FieldsToMessage(individualEventFileds);
                                                }
                                            }
                                            else if (isEncryptionSupported && !string.IsNullOrWhiteSpace(eventValue) && helper != null)
                                            {
                                                track = "Decrypt eventJson";
                                                //only the event message should be decrypted (simple event)
                                                eventValue = helper.Decrypt(eventValue);
                                            }
                                            track = " Update Decrypted value";
                                            MessageTransformer.FieldsUpdate(eventJsonFields, JsonFieldConstants.EV, eventValue, isComplexEvent, false);

                                            track = "Build event json";
                                            var eventJson = MessageTransformer.FieldsToMessage(eventJsonFields);

                                            track = "Enrich message with device and OS info";
                                            var profilesJsonFields = GetProfilesJsonList(profile.Device, applicationProfile);
                                            track = "JSON the message";
                                            var profilesJson = MessageTransformer.FieldsToMessage(profilesJsonFields);
                                            track = "Enrich Message with event details";
                                            // Merges the profile fields into the event JSON,
                                            // giving each message the device, OS and application
                                            // identity.
                                            var messageToSend = MessageTransformer.JsonAddUpdate(eventJson, profilesJson);
                                            track = "Create EventData()";
                                            var eventMessage = new EventData(Encoding.UTF8.GetBytes(messageToSend));
                                            // Marks the event as carried by AMQP; the HTTP path
                                            // sends the string forms in messagesToSend and
                                            // attaches its own protocol property instead.
                                            eventMessage.Properties[EVENT_SENDING_PROTOCOL_KEY] = AMQP_PROTOCOL;
                                            // A message must be smaller than 256000 UTF-8 bytes.
                                            // For example, a 300,000-byte message goes to the
                                            // unqualified list and its file is deleted in the
                                            // cleanup below rather than sent.
                                            if (Encoding.UTF8.GetByteCount(messageToSend) < BATCH_MEMORY_SIZE)
                                            {
                                                // TryAdd on the size-limited batch decides how many
                                                // events fit in one pass; the HTTP path sends the
                                                // same set held in messagesToSend.
                                                if (batch.TryAdd(eventMessage))
                                                {
                                                    messagesToSend.Add(messageToSend);
                                                    eventsList.Add(eventMessage);
                                                    temporaryArchiveFileList.Add(nextFile);
                                                    eventUIDList.Add(MessageTransformer.ValueFromFields(eventJsonFields, JsonFieldConstants.EUID));
                                                }
                                                else
                                                {
                                                    // Once the batch is full, the loop stops taking
                                                    // files. The file just moved to the working folder
                                                    // but not added goes back to the send folder, so a
                                                    // later pass sends it.
                                                    File.Move(workingEventFile, eventFile);
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                unquaifiredList.Add(nextFile);
                                            }
                                        }
                                    }
                                    catch (JsonException jsex)
                                    {
                                        // A file whose JSON cannot be parsed is added to the
                                        // unqualified list, so the cleanup after the send step
                                        // deletes it from the working folder.
                                        unquaifiredList.Add(nextFile);
                                        SDKLogger.Error(properties, "Unreadble event", jsex);
                                        continue;
                                    }
                                    catch (UnauthorizedAccessException uex)
                                    {
                                        //Remove the files from working directory to send folder
                                        FileHelper.MoveFiles(workingFolder, rootFolder);
                                        Directory.Delete(workingFolder, recursive: true);
                                        throw uex;
                                    }
                                    catch (Exception wex)
                                    {
                                        //Skip the file read and retry later
                                        SDKLogger.Error(properties, wex);
                                        // Any other per-file failure is logged and the file added
                                        // to the unqualified list, which the cleanup after the
                                        // send step deletes from the working folder.
                                        unquaifiredList.Add(nextFile);
                                        continue;
                                    }
                                }
                            }

                            //Send messages if messagesToSend
                            if (batch.Count > 0)
                            {
                                track = "Send()";
                                bool result = false;
                                // Tries each protocol in order until one succeeds, and result
                                // holds the outcome of the last attempt.
                                foreach (var protocol in protocolOrder)
                                {
                                    #region EventHub Endpoint Management
                                    // The endpoint can expire during a long run. Before each
                                    // attempt, an expired one is replaced and saved, and the AMQP
                                    // client is closed so SendEventViaAMQP builds a new one with
                                    // the new token.
                                    if (tempEndPointInfo.HasExpired)
                                    {
                                        CloseEventHubConnection(ref eventHubClient);
                                        track = "Get Event Hub Endpoint";
                                        endpoint = GetEventHubEndpoint(configuration, profile);
                                        FileHelper.SaveEndPointDataFile(endpointProfile, endpoint);
                                        tempEndPointInfo = endpoint;
                                    }
                                    #endregion EventHub Endpoint Management
                                    try
                                    {
                                        // Protocol names are matched in upper case, and entries
                                        // that match neither case leave result false and move on
                                        // to the next entry.
                                        switch (protocol.ToUpper())
                                        {
                                            case AMQP_PROTOCOL:
                                                result = SendEventViaAMQP(ref eventHubClient, tempEndPointInfo, eventsList);
                                                break;
                                            case HTTP_PROTOCOL:
                                                result = SendEventViaHttp(configuration, tempEndPointInfo, messagesToSend);
                                                break;
                                            default:
                                                break;
                                        }

                                    }
                                    catch (ProxySettingException pex)
                                    {
                                        //To avoid retries moving back to send folder and raising parent for handling
                                        FileHelper.MoveFiles(workingFolder, rootFolder);
                                        Directory.Delete(workingFolder, recursive: true);
                                        pex.Data.Add(SettingHelper.GetOfflineExceptionName(), true);
                                        CloseEventHubConnection(ref eventHubClient);
                                        eventHubClient = null;
                                        endpoint = null;
                                        messagesToSend.Clear();
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        SDKLogger.Error(properties, "Offline events send failed using " + protocol, ex);
                                        result = false;
                                    }
                                    // On success, each sent EUID is logged, only the files in this
                                    // batch are deleted from the working folder, empty directories
                                    // under the key folder are removed, and no further protocol is
                                    // tried.
                                    if (result)
                                    {
                                        foreach (string uid in eventUIDList)
                                        {
                                            SDKLogger.Info(properties, JsonFieldConstants.EUID, uid, "offline events sent using " + protocol);
                                        }
                                        messagesToSend.Clear();
                                        batch.Dispose();
                                        track = "Mark sent files for cleanup";
                                        eventUIDList.Clear();
                                        //Mark fils for Deletion
                                        FileHelper.DeleteFiles(workingFolder, temporaryArchiveFileList);
                                        FileHelper.DeleteEmptyDirectory(rootFolder);
                                        break;
                                    }
                                }
                                // When every protocol fails, all claimed files return to the key
                                // folder for a later run and an offline-tagged exception is
                                // thrown; the tag makes the final catch rethrow it.
                                if (!result)
                                {
                                    FileHelper.MoveFiles(workingFolder, rootFolder);
                                    Directory.Delete(workingFolder, recursive: true);
                                    foreach (string uid in eventUIDList)
                                    {
                                        SDKLogger.Error(properties, JsonFieldConstants.EUID, uid, "offline events failed to sent using available protocols");
                                    }
                                    CloseEventHubConnection(ref eventHubClient);
                                    eventHubClient = null;
                                    endpoint = null;
                                    messagesToSend.Clear();
                                    eventUIDList.Clear();
                                    var pex = new Exception("EventHub Send Failure");
                                    pex.Data.Add(SettingHelper.GetOfflineExceptionName(), true);
                                    throw pex;
                                }
                            }
                            // Unqualified files are removed from the working folder after the send
                            // step, and the list is reset for the next pass.
                            if (unquaifiredList.Count > 0)
                            {
                                track = "Issue unreadable files Cleanup";
                                FileHelper.DeleteFiles(workingFolder, unquaifiredList);
                                FileHelper.DeleteEmptyDirectory(rootFolder);
                                unquaifiredList.Clear();
                            }
                            temporaryArchiveFileList.Clear();
                        }
                        // Passes repeat while FileHelper reports messages due to send under the
                        // SendThresholdInSeconds setting and retryCount is within
                        // BatchSendRetryCount.
                        while (FileHelper.IsMessagesAvailableToSend(rootFolder, PlatinumBatchOptions._instance.SendThresholdInSeconds)
                        && retryCount <= PlatinumBatchOptions._instance.BatchSendRetryCount);
                    }
                }
            }
            catch (ProxySettingException pex)
            {
                SDKLogger.Error(properties, "Send Batch Events - " + track, pex);
                throw;
            }
            catch (ServicePolicyException spex)
            {
                SDKLogger.Error(properties, "Send Batch Events - " + track, spex);
                throw;
            }
            catch (WebException wex)
            {
                SDKLogger.Error(properties, "Send Batch Events - " + track, wex);
                throw;
            }
            catch (UnauthorizedAccessException uex)
            {
                SDKLogger.Error(properties, "Send Batch Events - " + track, uex);
                throw;
            }
            catch (Exception ex)
            {
                // The last catch logs everything else and rethrows only exceptions tagged with the
                // offline marker key; untagged failures end the method without an exception.
                SDKLogger.Error(properties, "Send Batch Events - " + track, ex);
                if (ex.Data.Count > 0 && ex.Data[SettingHelper.GetOfflineExceptionName()] != null)
                {
                    throw ex;
                }
            }
            finally
            {
                // Runs on every exit, so an AMQP connection opened during the run is closed even
                // when an exception leaves the method.
                CloseEventHubConnection(ref eventHubClient);
            }
        }

        /// <summary>
        /// Send event to the event hub
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="endpoint"></param>
        /// <param name="messageData"></param>
        /// <returns>EventResult</returns>
        internal static EventResult SendEvent(MessageClientConfiguration configuration, EndPointInfo endpoint, string messageData, Dictionary<string, string> traceData)
        {
            string Error = string.Empty;
            EventResult evResult = new EventResult();
            string route = string.Format(endpoint.NamespaceUrl.Replace("sb:", "https:"));
            route += string.Format("{0}/publishers/{1}/messages", endpoint.EventHubName, endpoint.Publisher);

            try
            {
                // Enforces the same size limit as the batch path; an oversized message returns a
                // failed result with a message and no request is made.
                if (Encoding.UTF8.GetByteCount(messageData) < BATCH_MEMORY_SIZE)
                {
                    var content = new StringContent(messageData);
                    using (HttpClient webClient = MakeEventHubClient(route, endpoint, configuration.Timeout, configuration.UserProxy))
                    {
                        using (HttpResponseMessage response = webClient.PostAsync(route, content).Result)
                        {
                            // Success reflects only the HTTP status code; a non-success response
                            // is logged and returned without an exception, except 407, which
                            // becomes a ProxySettingException.
                            evResult.Success = response.IsSuccessStatusCode;
                            if (!response.IsSuccessStatusCode)
                            {
                                evResult.Message = string.Format("Event sending failed with status code {0}-{1}", response.StatusCode, response.ReasonPhrase);
                                SDKLogger.Error(traceData, evResult.Message);
                                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                {
                                    throw new ProxySettingException(string.Format("{0}:{1}", (int)response.StatusCode, response.ReasonPhrase));
                                }
                            }
                            else
                            {
                                SDKLogger.Info(traceData, "Event Sent");
                            }
                        }
                    }
                }
                else
                {
                    evResult.Message = "Message Size is greater than 256K";
                    evResult.Success = false;
                    SDKLogger.Error(traceData, evResult.Message);
                }
            }
            catch (ProxySettingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures first go to the proxy handler, which may throw a proxy-settings
                // exception; if it returns, the failure is logged and returned in the result with
                // its exception instead of being thrown.
                InternetProxyExceptionHandler.CheckForAndThrowProxySettingsException(configuration.UserProxy, ex);

                SDKLogger.Error(traceData, "Failed to send event", ex);
                evResult.Success = false;
                evResult.Exception = ex;
            }
            return evResult;
        }

        /// <summary>
        /// Handle the EventMessage wrapper
        /// </summary>
        /// <param name="messageData"></param>
        /// <param name="profile"></param>
        /// <param name="applicationProfile"></param>
        /// <param name="helper"></param>
        /// <returns>string</returns>
        internal static string BuildMessage(string messageData, DeviceProfile profile, ApplicationProfile applicationProfile, DecryptionHelper helper)
        {
            string Error = string.Empty;
            string jsonString = string.Empty;
            try
            {
                // Runs the same transformation as the per-file path in SendBatchEvents, starting
                // from a plain string rather than a secure one, so changes to one path usually
                // need the same change in the other.
                if (!string.IsNullOrEmpty(messageData))
                {
                    //Check decryption requirement
                    var eventJsonFields = MessageTransformer.MessageToFields(messageData);
                    bool isEncryptionSupported = false;
                    bool.TryParse(MessageTransformer.ValueFromFields(eventJsonFields, JsonFieldConstants.IsEncryptionSupported), out isEncryptionSupported);
                    bool isComplexEvent;
                    bool.TryParse(MessageTransformer.ValueFromFields(eventJsonFields, JsonFieldConstants.IsComplexEvent), out isComplexEvent);

                    //Refine eventJson
                    eventJsonFields = MessageTransformer.RemoveField(eventJsonFields, JsonFieldConstants.IsEncryptionSupported);
                    eventJsonFields = MessageTransformer.RemoveField(eventJsonFields, JsonFieldConstants.IsComplexEvent);
                    //Removing this to use as local variable, but this may not be require for streaming API
                    eventJsonFields = MessageTransformer.RemoveField(eventJsonFields, JsonFieldConstants.isEvEmpty);

                    MessageTransformer.FieldsUpdate(eventJsonFields, JsonFieldConstants.ESTS, DateTime.UtcNow.ToString(FileHelper.Date_Time_Format));

                    var eventValue = MessageTransformer.ValueFromFields(eventJsonFields, JsonFieldConstants.EV);

                    // Complex events get each non-blank nested value decrypted; a simple event's
                    // whole value is decrypted only when it is marked as encrypted and a helper is
                    // given.
                    if (isComplexEvent)
                    {
                        if (helper != null)
                        {
                            //Decrypt eventJson
                            var individualEventFileds = MessageTransformer.EventValueToFields(eventValue);
                            foreach (var field in individualEventFileds)
                            {
                                string decryptedValue = string.Empty;
                                if (!string.IsNullOrWhiteSpace(field.Value))
                                {
                                    decryptedValue = helper.Decrypt(field.Value);
                                }
                                MessageTransformer.FieldsUpdate(individualEventFileds, field.Name, decryptedValue);
                            }
                            eventValue = MessageTransformer.FieldsToMessage(individualEventFileds);
                        }
                    }
                    else if (isEncryptionSupported && !string.IsNullOrWhiteSpace(eventValue) && helper != null)
                    {
                        //Decrypt eventJson
                        eventValue = helper.Decrypt(eventValue);
                    }

                    // isComplexEvent is passed so the updated EV field is written in the complex
                    // or simple form that matches how it was read.
                    MessageTransformer.FieldsUpdate(eventJsonFields, JsonFieldConstants.EV, eventValue, isComplexEvent, false);

                    //Build event json
                    var eventJson = MessageTransformer.FieldsToMessage(eventJsonFields);

                    //Enrich message with device and OS info
                    var profilesJsonFields = GetProfilesJsonList(profile, applicationProfile);
                    //JSON the message
                    var profilesJson = MessageTransformer.FieldsToMessage(profilesJsonFields);

                    //Enrich Message with event details
                    jsonString = MessageTransformer.JsonAddUpdate(eventJson, profilesJson);
                }
                else
                {
                    // An empty or null input is logged and the method returns an empty string, not
                    // an exception.
                    SDKLogger.Error("Build Message: Message can not be empty");
                }
            }
            catch (Exception)
            {
                throw;

            }
            return jsonString;
        }

        /// <summary>
        /// Load device profile from the saved json file
        /// if file doesn't exist, load device profile from system data
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="apiKey"></param>
        /// <returns>void</returns>
        internal static void RefreshDeviceProfile(string folderPath, string apiKey)
        {
            string track = string.Empty;
            try
            {
                //Get the API key and folder setting,
                //Calculate the path of settings file

                string settingFilePath = folderPath + Path.DirectorySeparatorChar
                                                    + SettingHelper.GetSubFolderName(apiKey) + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();
                track = "Check if Settings file exists";
                // The profile is rebuilt when the settings file is missing, when it cannot be
                // read, or when it is older than ProfileExpirationInSeconds.
                if (FileHelper.FileExists(settingFilePath))
                {
                    track = "Get Settings File Data";
                    Profile profile = FileHelper.GetDeviceProfileFromFile(settingFilePath);
                    if (profile != null)
                    {
                        DateTime lastSavedDateTime = DateTime.Parse(profile.lastSavedDateTime);
                        // Age is UTC now minus the saved UTC stamp. For example, a profile saved
                        // at 10:00:00 with an expiration of 86400 seconds is rebuilt on the first
                        // call after 10:00:00 the next day.
                        if ((DateTime.UtcNow - lastSavedDateTime).TotalSeconds > PlatinumBatchOptions._instance.ProfileExpirationInSeconds)
                        {
                            BuildAndSaveProfile(settingFilePath);
                        }
                    }
                    else
                    {
                        BuildAndSaveProfile(settingFilePath);
                    }
                }
                else
                {
                    BuildAndSaveProfile(settingFilePath);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including an unparsable saved time, is logged and swallowed, so
                // callers continue with whatever profile is on disk.
                SDKLogger.Error("Refresh Device Profile - " + track, ex);
            }
        }

        /// <summary>
        /// Gets the compressed XML file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>Byte Array</returns>
        internal static byte[] CompressXmlFile(string filePath)
        {
            // Delegates directly to FileHelper, which does all the reading and compression.
            return (FileHelper.GetCompressedXmlFile(filePath));
        }

        /// <summary>
        /// This method validates json inputs in progrssve fashion, if any one of input value is invalid
        /// rest validation is skipped saving time.
        /// </summary>
        /// <param name="jsonValuesToValidate">The json values to validate.</param>
        /// <returns></returns>
        internal static bool ValidateJsonInputs(string[] jsonValuesToValidate)
        {
            bool isValidJsonInput = false;
            // Each value is wrapped as the EV field of a one-field JSON object before validation,
            // so it is checked as it would appear inside an event. A JsonException stops the loop
            // with false. Otherwise the returned value is the result for the last value checked,
            // and an empty array returns false.
            for (int index = 0; index < jsonValuesToValidate.Length; index++)
            {
                JsonFieldItem eventValueField = new JsonFieldItem { Name = JsonFieldConstants.EV, Value = jsonValuesToValidate[index] };
                string eventValue = MessageTransformer.FieldsToMessage(new List<JsonFieldItem> { eventValueField });
                try
                {
                    isValidJsonInput = Utility.ValidateJson(eventValue);
                }
                catch (JsonException)
                {
                    isValidJsonInput = false;
                    break;
                }

            }

            return isValidJsonInput;
        }

        private static void CloseEventHubConnection(ref EventHubClient eventHubClient)
        {
            // Closes only an open client and blocks until closing finishes; the reference is not
            // cleared here, so callers set it to null themselves when it must be rebuilt.
            if (eventHubClient != null && !eventHubClient.IsClosed)
            {
                eventHubClient.CloseAsync().GetAwaiter().GetResult();
            }
        }

        private static bool SendEventViaAMQP(ref EventHubClient eventHubClient, EndPointInfo endpoint, List<EventData> messages)
        {
            if (messages.Count > 0)
            {
                // The client is created lazily and reused across protocol attempts and passes
                // until it is closed, either after an endpoint refresh or at the end of
                // SendBatchEvents.
                if (eventHubClient == null || eventHubClient.IsClosed)
                {
                    eventHubClient = GetEventHubClient(endpoint);
                }
            }
            // Batches come from the client, so their size limit is the service's rather than
            // BATCH_MEMORY_SIZE.
            EventDataBatch eventBatch = eventHubClient.CreateBatch();
            int messageCount = 0;
            Console.Write("Starting to send.");
            foreach (var eventData in messages)
            {
                // Events are added only while fewer than 1000 have been counted as sent in this
                // call.
                if (messageCount < 1000)
                {
                    //Trying to add event for a batch
                    if (!eventBatch.TryAdd(eventData))
                    {
                        //Send a batch of messages
                        eventHubClient.SendAsync(eventBatch.ToEnumerable()).GetAwaiter().GetResult();
                        messageCount += eventBatch.Count;
                        Console.Write($"Sent {eventBatch.Count} messages in the batch.");
                        eventBatch = eventHubClient.CreateBatch();
                    }

                }
            }
            // The last partly filled batch is sent after the loop.
            if (eventBatch.Count > 0)
            {
                //Send the remaining events in a batch
                eventHubClient.SendAsync(eventBatch.ToEnumerable()).GetAwaiter().GetResult();
                messageCount += eventBatch.Count;
                Console.Write($"Sent {eventBatch.Count} messages in the batch.");
            }
            // Returns true whenever no exception occurs; send errors propagate, and the caller
            // treats them as a failed attempt and tries the next protocol.
            return true;
        }

        private static bool SendEventViaHttp(MessageClientConfiguration configuration, EndPointInfo endpoint, List<string> messagesToSend)
        {
            // Uses the same route construction as SendEvent, so both HTTP paths post to the
            // publisher's messages endpoint.
            string route = string.Format(endpoint.NamespaceUrl.Replace("sb:", "https:"));
            route += string.Format("{0}/publishers/{1}/messages", endpoint.EventHubName, endpoint.Publisher);

            var evenData = new List<Dictionary<string, object>>();
            bool result = false;
            foreach (var item in messagesToSend)
            {
                // Each message becomes an object with the message text under Body and a
                // UserProperties map holding the protocol marker and the extra flag. The list is
                // serialized once into a JSON array, the batch body expected by the
                // HTTP_BATCH_SEND_CONTENT_TYPE content type.
                evenData.Add(
                    new Dictionary<string, object>()
                {
                   {HTTP_EVENT_BATCH_BODY_TAG, item},
                   {HTTP_EVENT_USER_PROPERTY_TAG, new Dictionary<string,string>() { { EVENT_SENDING_PROTOCOL_KEY, HTTP_PROTOCOL },{ AMQP_FAILURE_TAG, AMQP_FAILURE_TAG_VALUE }  } }
                }
                );
            }
            string batchJson = JsonConvert.SerializeObject(evenData);
            // Up to three attempts are made. Each failure waits 15 seconds before the next
            // attempt, so three failures take about 45 seconds before false is returned.
            for (int _retry = 0; _retry < 3; _retry++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers[AUTHORIZATION_HEADER] = endpoint.Token;
                        client.Headers[HttpRequestHeader.ContentType] = HTTP_BATCH_SEND_CONTENT_TYPE;
                        ConfigureProxy(client, configuration, route);
                        client.UploadString(route, batchJson);
                    }
                    result = true;
                }
                catch (ProxySettingException)
                {
                    // Proxy errors are not retried, and the proxy check in the general catch can
                    // also end the loop by throwing.
                    throw;
                }
                catch (Exception ex)
                {
                    SDKLogger.Error(string.Format("Error on sending event via HTTP. Retry count {0}", _retry), ex);
                    InternetProxyExceptionHandler.CheckForAndThrowProxySettingsException(configuration.UserProxy, ex);
                    result = false;
                    //Delay 15 sec before retrying
                    Task.Delay(EVENTHUB_WEBCLIENT_RETRY_INERVAL * 1000).Wait();
                    continue;
                }
                // Reached only after a successful upload, ending the retries with result true.
                break;
            }
            return result;
        }

        #region WebClient Proxy
        private static void ConfigureProxy(WebClient client, MessageClientConfiguration configuration, string eventHubUri)
        {
            // Applies the same three-way proxy choice as MakeHttpClient, but to a WebClient: the
            // system proxy with default credentials when no settings are given, the ready-made
            // IWebProxy when one is supplied, and otherwise an explicit WebProxy built from
            // ProxyUri and the credentials once ValidateProxy passes.
            if (configuration.UserProxy == null || configuration?.UserProxy?.Proxy != null)
            {
                if (configuration?.UserProxy?.Proxy == null)
                {
                    IWebProxy p = WebRequest.Create(eventHubUri).Proxy;
                    p.Credentials = CredentialCache.DefaultCredentials;
                    client.Proxy = p;
                }
                else
                {
                    client.Proxy = configuration?.UserProxy?.Proxy;
                }
            }
            else if (ValidateProxy(configuration.UserProxy))
            {
                WebProxy webProxy = null;

                // The address string is built from the full string form of ProxyUri followed by a
                // colon and its Port, as in MakeHttpClient.
                string proxyAddress = string.Format("{0}:{1}", configuration.UserProxy.ProxyUri.ToString(), configuration.UserProxy.ProxyUri.Port);

                NetworkCredential networkCredential =
                    new NetworkCredential(
                                    configuration.UserProxy.Username,
                                    configuration.UserProxy.Password,
                                    configuration.UserProxy.Domain);

                webProxy = new WebProxy(proxyAddress, false) { UseDefaultCredentials = false, Credentials = networkCredential };
                client.Proxy = webProxy;
            }

        }
        #endregion WebClient Proxy
    }
}
