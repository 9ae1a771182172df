/*
 * Wraps the Platinum QueueMessageClient, which sends heartbeats, pings and tagged events using
 * settings read from appSettings. InitClient builds the client lazily, using the system proxy when
 * one is found. Each public method runs as the signed-in user through ImpersonationHelper: it
 * first makes sure the client exists, then calls the client's Async method without waiting on its
 * result. An exception inside that work is caught by RunImpersonated and written to the event log,
 * so callers see none. ClientExceptionEvent logs errors the client reports and rebuilds the client
 * when a proxy setting fails; Quit disposes it, and the next call creates it again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reflection;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Repository;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Quartz;

namespace Torritix.D3.Platinum
{
    public class Platinum
    {
        /// <summary>
        /// Set only as a side effect of IsProxyEnabled; both readers use it right after that call
        /// returns true.
        /// </summary>
        private IWebProxy _proxy;
        private QueueMessageClient _client;

        /// <summary>
        /// With AllowRecomposition, MEF may set or replace these imports after construction; the
        /// constructor also sets them directly so they are usable at once.
        /// </summary>
        [Import(AllowRecomposition = true)] protected IClientDataRepository Repository { get; set; }

        [Import(AllowRecomposition = true)] protected IWin32Logging Logger { get; set; }

        public QueueMessageClient Client => _client;

        /// <summary>
        /// The initializer runs before the constructor body and reads appSettings once, so changes
        /// made to them later are not seen by this instance.
        /// </summary>
        private MessageClientConfiguration _config = new MessageClientConfiguration
        {
            ApiKey = ConfigurationManager.AppSettings["PlaWebSvcApiKey"],
            WebSvcEndPoint = ConfigurationManager.AppSettings["PlaWebSvcEndPoint"],
            SecretKey = ConfigurationManager.AppSettings["PlaWebSvcSecretKey"],
            FolderPath = ConfigurationManager.AppSettings["PlatinumFolderPath"],
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
            Timeout = 600
        };

        public Platinum(IClientDataRepository repository, IWin32Logging logger)
        {
            Logger = logger;
            Repository = repository;
            // A failure here is not thrown: RunImpersonated logs it and returns false. Because
            // _client stays null, the next public call tries again.
            ImpersonationHelper.RunImpersonated(InitClient, "InitClient");
        }

        private void InitClient()
        {
            try
            {
                // Only the first successful call builds the client; later calls do nothing, which
                // is why every public method can call InitClient first.
                if (_client == null)
                {
                    if (IsProxyEnabled())
                    {
                        Logger?.Debug(new LogMessage
                        {
                            Message = "Enabling proxy for Platinum",
                            MethodBase = MethodInfo.GetCurrentMethod()
                        });
                        _config.UserProxy = new ProxySettings {Proxy = _proxy};
                    }

                    // The handler is attached before ScheduleStart, so errors from the started
                    // schedule reach ClientExceptionEvent.
                    _client = QueueMessageClient.GetInstance(_config, null);
                    _client.ExceptionEvent += ClientExceptionEvent;
                    _client.ScheduleStart();
                }
            }
            catch (ArgumentException exc)
            {
                // A configuration error is logged and swallowed, leaving _client null so the next
                // call retries. Any other exception is rethrown to RunImpersonated, which writes
                // it to the event log.
                Logger?.Error(new LogMessage
                {
                    Message = "Invalid Platinum configuration",
                    ExceptionList = exc.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
            }
            catch (Exception exc)
            {
                Logger?.Error(new LogMessage
                {
                    Message = "Failed to Initialize Platinum",
                    ExceptionList = exc.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
                throw;
            }
        }

        private void ClientExceptionEvent(object sender, ExceptionReachedEventArgs e)
        {
            // Types are compared exactly, so an exception derived from FolderPathException falls
            // through to the general branch.
            if (e.ExceptionDetails.GetType() == typeof(FolderPathException))
            {
                Logger?.Error(new LogMessage
                {
                    Message = "App config does not contain PlatinumFolderPath setting",
                    ExceptionList = e.ExceptionDetails.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
            }
            else if (e.ExceptionDetails.GetType() == typeof(JobExecutionException) &&
                     e.ExceptionDetails.InnerException is SchedulerException &&
                     e.ExceptionDetails.InnerException.InnerException?.GetType() ==
                     typeof(ProxySettingException))
            {
                // Reached only for a JobExecutionException whose inner exception is a
                // SchedulerException that wraps exactly a ProxySettingException.
                Logger?.Error(new LogMessage
                {
                    Message = "Proxy configuration is incorrect. Reset proxy configuration",
                    ExceptionList = e.ExceptionDetails.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodInfo.GetCurrentMethod()
                });


                //Re-init client with the current system proxy, started as InitClient starts it
                _client.Clear();
                // The proxy is looked up again, so the current system setting is used, and
                // UserProxy becomes null when no proxy is found.
                _config.UserProxy = IsProxyEnabled() ? new ProxySettings {Proxy = _proxy} : null;
                // The old client was cleared just above. The new one gets the same handler and
                // start as in InitClient, so a later proxy failure rebuilds it again.
                _client = QueueMessageClient.GetInstance(_config, null);
                _client.ExceptionEvent += ClientExceptionEvent;
                _client.ScheduleStart();
            }
            else
            {
                // Other errors use the exception's full ToString as the message.
                Logger?.Error(new LogMessage
                {
                    Message = $"{e.ExceptionDetails}",
                    ExceptionList = e.ExceptionDetails.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
            }
        }

        public void HeartBeat()
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                // The null check covers the case where InitClient logged a configuration error and
                // left no client.
                _client?.HeartbeatAsync();
            }, "HeartBeat");
        }

        public void OneTimePing()
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.OneTimePingAsync();
            }, "OneTimePing");
        }

        /// <summary>
        /// The three LogEvent overloads differ only in the payload passed on, and all report
        /// failures under the action name LogPlatinumEvent.
        /// </summary>
        public void LogEvent(string eventTag)
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.LogEventAsync(eventTag);
            }, "LogPlatinumEvent");
        }

        public void LogEvent(string eventTag, string eventValue)
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.LogEventAsync(eventTag, eventValue);
            }, "LogPlatinumEvent");
        }

        public void LogEvent(string eventTag, List<KeyValuePair<string, string>> metadataValuePairs)
        {
            ImpersonationHelper.RunImpersonated(() =>
            {
                InitClient();
                _client?.LogEventAsync(eventTag, metadataValuePairs);
            }, "LogPlatinumEvent");
        }

        /// <summary>
        /// After the client is disposed and cleared, any later public call recreates it through
        /// InitClient.
        /// </summary>
        public void Quit()
        {
            ImpersonationHelper.RunImpersonated(() =>
                {
                    if (_client != null)
                    {
                        _client.Dispose();
                        _client = null;
                    }
                }, "PlatinumQuit");
        }

        /// <summary>
        /// Returns true and sets _proxy when the system reports a proxy for a fixed address. No
        /// proxy, or a lookup that throws, gives false, and the exception is logged.
        /// </summary>
        private bool IsProxyEnabled()
        {
            Uri proxyUri = null;
            try
            {
                proxyUri = NetworkHelper.GetSystemProxy("http://updater.example/noauth/pingURL");
                if (proxyUri != null)
                {
                    Logger?.Debug(new LogMessage
                    {
                        Message = $"Proxy is enabled. proxyUri = {proxyUri}",
                        MethodBase = MethodInfo.GetCurrentMethod()
                    });
                    // Authenticates to the proxy with the process's default credentials, and
                    // BypassProxyOnLocal false sends local addresses through the proxy too.
                    _proxy = new WebProxy
                    {
                        Address = proxyUri,
                        UseDefaultCredentials = true,
                        BypassProxyOnLocal = false,
                        Credentials = CredentialCache.DefaultCredentials
                    };
                    return true;
                }
            }
            catch (Exception exc)
            {
                Logger?.Error(new LogMessage
                {
                    Message = exc.Message ?? "",
                    ExceptionList = exc.GetInnerExceptionMessages().ToList(),
                    MethodBase = MethodInfo.GetCurrentMethod()
                });
            }

            return false;
        }
    }
}
