/*
 * Runs as a plugin task that turns incoming plugin parameters into telemetry calls on an IPlatinum
 * client: a one-time ping, a heartbeat, a UWP event or a Windows-service event. ExecuteTask first
 * makes sure a client instance exists and is current, then picks one action from the parameter
 * keys in a fixed order. Guidance UWP events pass through ConfigureGuidanceMessage first. It reads
 * and updates repository records so each guidance message reports its viewed and action events
 * once, and it adds parameters to the context before SendUwpEvent forwards them. Every send method
 * uses the same client field, which MEF recomposition may also replace.
 */
using Torritix.D3.Core.Common;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using Torritix.D3.Repository;
using Torritix.Pla.P1.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    public sealed class TelemetryPluginTask : PluginTask
    {
        /// <summary>
        /// Parameter key holding the guidance message GUID; it drives the repository lookups and is
        /// removed before UWP events are forwarded.
        /// </summary>
        private const string MessageIdString = "MessageId";
        private const string SoftwareNameString = "ApplicationName";
        private readonly IPlatinumFactory _platinumFactory;

        /// <summary>
        /// MEF may assign or replace this client when the container recomposes, in addition to the
        /// replacements made in ExecuteTask.
        /// </summary>
        [Import(AllowRecomposition = true)]
        private IPlatinum _platinum;

        public TelemetryPluginTask(IClientDataRepository repository, IWin32Logging logger, IPlatinumFactory platinumFactory)
            : base(repository, logger)
        {
            DefaultConfiguration.MessageTemplate = MessageTemplate.AlwaysActive;
            DefaultConfiguration.ExecutingInterval = null;

            _platinumFactory = platinumFactory;
            _platinum = _platinumFactory.GetNewInstance();
        }

        protected override async Task<RulesetResult> ExecuteTask(PluginContext context = null)
        {
            // Rebuilds the client when none exists or the current one reports a user change; the
            // old instance is restarted first, and the factory's new instance is the one every
            // send below uses.
            if (_platinum == null || _platinum.IsUserChanged())
            {
                _platinum?.ReStartPlatinum();
                _platinum = _platinumFactory.GetNewInstance();
            }

            //--one time ping
            if (context?.Parameters.ContainsKey("OTP") == true)
            {
                // Only one action runs per call: keys are tested in the order OTP, HeartBeat,
                // UWPEventName, WinSvcEventName, so a context carrying both OTP and HeartBeat only
                // pings, and a null context or one with none of these keys sends nothing.
                SendOneTimePing();
            }
            //--Hearbeat
            else if (context?.Parameters.ContainsKey("HeartBeat") == true)
            {
                SendHeartBeat();
            }
            //--UWP Events
            else if (context?.Parameters.ContainsKey("UWPEventName") == true)
            {
                var uwpEventName = context?.Parameters["UWPEventName"].ToString();
                // Non-guidance UWP events are always sent; guidance events go out only when
                // ConfigureGuidanceMessage reports the first occurrence for that message.
                var sendEvent = true;
                if (!string.IsNullOrEmpty(uwpEventName) &&
                    (uwpEventName == "GuidanceViewed" || uwpEventName == "GuidanceAction"))
                {
                    sendEvent = await ConfigureGuidanceMessage(context, uwpEventName);
                }
                if (sendEvent)
                {
                    if (context?.Parameters.ContainsKey(MessageIdString) == true)
                    {
                        // MessageId is kept out of the forwarded event parameters, while
                        // ApplicationName and EventTrackingCode added during configuration stay
                        // in.
                        context.Parameters.Remove(MessageIdString);
                    }
                    SendUwpEvent(context);
                }
            }
            //--WinSvc Events
            else if (context?.Parameters.ContainsKey("WinSvcEventName") == true)
            {
                SendWinSvcEvent(context);
            }
            return await Task.FromResult(new RulesetResult());
        }

        /// <summary>
        /// Finds the client application and the guidance record that share the context's MessageId.
        /// If the sent-flag for this event is still false, it sets and persists the flag and
        /// returns true, so later calls for the same message return false. It also returns false
        /// when MessageId is absent, when either record is missing, or when a step throws before
        /// the flag is set, for example a MessageId that is not a GUID string.
        /// </summary>
        private async Task<bool> ConfigureGuidanceMessage(PluginContext context, string eventName)
        {
            var sendEvent = false;
            try
            {
                if (context?.Parameters.ContainsKey(MessageIdString) == true)
                {
                    var messageId = new Guid(context.Parameters[MessageIdString] as string);
                    var clientApp = Repository.Select<ClientApplication>().Where(x => x.MessageId == messageId).FirstOrDefault();
                    if (clientApp != null)
                    {
                        var appName = clientApp.Name;
                        var guidanceMsg = Repository.Select<ClientApplicationGuidance>().Where(x => x.MessageId == messageId).FirstOrDefault();   
                        if (guidanceMsg != null)
                        {
                            var eventType = eventName ?? string.Empty;
                            switch (eventType)
                            {
                                case "GuidanceViewed":
                                    if (!guidanceMsg.GuidanceViewedPlatinumEventSent)
                                    {
                                        // The flag is persisted before SendUwpEvent runs, so any
                                        // later call for this message returns false whatever the
                                        // send does.
                                        guidanceMsg.GuidanceViewedPlatinumEventSent = true;
                                        await Repository.UpdateAsync(guidanceMsg);
                                        sendEvent = true;
                                    }
                                    break;
                                case "GuidanceAction":
                                    if (!guidanceMsg.GuidanceActionPlatinumEventSent)
                                    {
                                        guidanceMsg.GuidanceActionPlatinumEventSent = true;
                                        await Repository.UpdateAsync(guidanceMsg);
                                        sendEvent = true;
                                    }
                                    break;
                                default:
                                    break;
                            }

                            if (sendEvent)
                            {
                                context.Parameters.Add(SoftwareNameString, appName);
                                // A fresh GUID per sent event ties this debug log line to the
                                // event carrying the same EventTrackingCode parameter.
                                var trackingCode = Guid.NewGuid();
                                context.Parameters.Add("EventTrackingCode", trackingCode.ToString());
                                Logger?.Debug(new LogMessage { Message = "Sending " + eventType + " Platinum Message - ApplicationName: " + appName + ", EventTrackingCode: " + trackingCode.ToString(), MethodBase = MethodInfo.GetCurrentMethod() });
                            }
                            else
                            {
                                Logger?.Debug(new LogMessage { Message = "Ignoring " + eventType + " Platinum Message for " + appName, MethodBase = MethodInfo.GetCurrentMethod() });
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged at debug level; the method then returns whatever
                // sendEvent held when the exception occurred.
                Logger?.Debug(new LogMessage { Message = "Error sending " + eventName + " Platinum Message - " + e.Message, MethodBase = MethodInfo.GetCurrentMethod() });
            }
            return sendEvent;
        }

        #region Platinum Functions
        /// <summary>
        /// Heartbeat and one-time ping both do nothing when no client exists; the heartbeat
        /// brackets its call with EventLogHelper entries, while the ping uses WriteLog.
        /// </summary>
        private void SendHeartBeat()
        {
            EventLogHelper.WriteEvent("ENTERING : send Heart Beat.");
            _platinum?.HeartBeat();
            EventLogHelper.WriteEvent("LEAVING : send Heart Beat.");
        }
        private void SendOneTimePing()
        {
            WriteLog("Telemetry send OTP");
            _platinum?.OneTimePing();
            WriteLog("Telemetry completed");
        }

        private void SendWinSvcEvent(PluginContext context = null)
        {
            // The direct cast expects the event name to be a string; the name goes out as the
            // event type, not as a parameter.
            var eventType = (string)context?.Parameters["WinSvcEventName"];
            var parameters = new List<KeyValuePair<string, string>>();

            //skip sending the WinSvcEventName
            if (context?.Parameters?.Any() == true)
            {
                foreach (var item in context.Parameters)
                {
                    if (item.Key != "WinSvcEventName")
                    {
                        // A null parameter value is sent as an empty one.
                        var value = item.Value?.ToString();
                        // ExceptionList is sent as its JSON serialization rather than its ToString
                        // text, so a list of two messages arrives as a JSON array string instead
                        // of a type name.
                        if (item.Key.Equals("ExceptionList"))
                        {
                            value = JsonConvert.SerializeObject(item.Value);
                        }
                        parameters.Add(new KeyValuePair<string, string>(item.Key, value));
                    }
                }
            }
            _platinum?.LogEvent(eventType, parameters);
        }

        private void SendUwpEvent(PluginContext context = null)
        {
            // Without a UWPEventName key the event type falls back to an empty string; for
            // guidance events the parameters include ApplicationName and EventTrackingCode.
            var eventType = context?.Parameters.ContainsKey("UWPEventName") == true
                        ? context.Parameters["UWPEventName"]?.ToString()
                        : string.Empty;

            var parameters = new List<KeyValuePair<string, string>>();

            //skip sending the UWPEventName
            if (context?.Parameters?.Any() == true)
            {
                foreach (var item in context.Parameters)
                {
                    if (item.Key != "UWPEventName")
                    {
                        var value = item.Value?.ToString();
                        if (item.Key.Equals("ExceptionList"))
                        {
                            value = JsonConvert.SerializeObject(item.Value);
                        }
                        parameters.Add(new KeyValuePair<string, string>(item.Key, value));
                    }
                }
            }

            _platinum?.LogEvent(eventType, parameters);
        }
        #endregion Platinum Functions

        /// <summary>
        /// Any exception from the logger is swallowed, so a logging failure cannot interrupt the
        /// one-time ping.
        /// </summary>
        private void WriteLog(string message)
        {
            try
            {
                Logger?.Debug(new LogMessage { Message = message, MethodBase = MethodBase.GetCurrentMethod() });
            }
            catch (Exception)
            {
            }
        }
    }
}
