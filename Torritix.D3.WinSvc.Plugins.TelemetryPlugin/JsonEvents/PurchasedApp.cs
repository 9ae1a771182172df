/*
 * Defines the JSON payload for the purchased-apps fulfillment telemetry event. The payload is a
 * container with two lists: per-entitlement records and error summaries. Property names are
 * written in camelCase. PurchasedAppsFulfillmentTask fills both lists. The base record holds the
 * fields shared by every entitlement type, and the downloadable subtype adds two nullable
 * auto-download flags that are serialized after the base fields.
 */
using System;
using System.Collections.Generic;
using Torritix.Enterprise.Client.Framework.Contract.Telemetry.JsonEvents;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin.JsonEvents
{
    [Serializable]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Include)]
    public class PurchasedApp : IJsonEventData
    {
        /// <summary>
        /// Get-only and initialized here, so the list is never null and callers append to it with
        /// AddRange instead of replacing it.
        /// </summary>
        public List<PurchasedAppDataBase> PurchasedApps
        {
            get;
        } = new List<PurchasedAppDataBase>();

        public List<ErrorData> Errors
        {
            get;
        } = new List<ErrorData>();
    }

    [Serializable]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Include)]
    public class PurchasedAppDataBase
    {
        [JsonProperty(Order = 1)]
        public string Name
        {
            get;
            set;
        }

        [JsonProperty(Order = 2)]
        public string EntitlementId
        {
            get;
            set;
        }

        [JsonProperty(Order = 3)]
        public PurchasedAppType Type
        {
            get;
            set;
        }

        [JsonProperty(Order = 4)]
        public bool FulFilled
        {
            get;
            set;
        }

        private DateTime _fulFilledTime;

        [JsonProperty(Order = 5)]
        public DateTime FulFilledTime
        {
            get => _fulFilledTime;
            // Every assigned value is normalized to UTC: a Utc value is kept, while a Local or
            // Unspecified value is treated as local time, so 10:00 in a UTC+2 zone is stored as
            // 08:00.
            set => _fulFilledTime = value.ToUniversalTime();
        }
    }

    [Serializable]
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Include)]
    public class PurchasedAppDownloadableData : PurchasedAppDataBase
    {
        /// <summary>
        /// Orders 11 and 12 place these after the base fields' 1–5. They stay null when
        /// auto-download status is None, and because ItemNullValueHandling is Include they are
        /// written as null rather than omitted.
        /// </summary>
        [JsonProperty(Order = 11)]
        public bool? AutoDownloadSuccess
        {
            get;
            set;
        }

        [JsonProperty(Order = 12)]
        public bool? AutoDownloadCancelled
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Written as camelCase strings rather than numbers, so Downloaded is serialized as
    /// "downloaded".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum PurchasedAppType
    {
        Downloaded,
        Redeemed,
        Guided,
    }
}
