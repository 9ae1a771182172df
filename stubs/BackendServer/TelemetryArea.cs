// Stand-in for the telemetry back end of the Pla SDK (its QueueMessageClient): GetEndpointInfo (PlatinumHmac), the Event Hub's real-time and batch publish over REST; every event received is recorded (log, and GET /telemetry/events).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    public sealed class TelemetryArea : IServiceArea
    {
        private const string Area = "telemetry";
        private readonly List<JObject> _received = new List<JObject>();

        public void Register(StandInServer server)
        {
            server.Route("POST", "/api/v2/GetEndpointInfo", GetEndpointInfo);
            server.Route("POST", "/telemetry/{hub}/publishers/{publisher}/messages", Publish);
            server.Route("GET", "/telemetry/events", Events);
        }

        private static string Setting(StandInServer server, string name) =>
            ((JObject)server.ReadData("telemetry/settings.json")).Value<string>(name);

        /// <summary>
        /// PlatinumAuthorizationKey is the API key, PlatinumHmac the HMAC of the body's Entropy and
        /// SerialNumber (Pla's SecurityRequest.ToNameValueCollection) with the secret key. Answers one
        /// EndPointInfo: the Event Hub on this server, a SAS token for the device as publisher, and
        /// the protocols of data/telemetry/settings.json (HTTPS: there is no AMQP here).
        /// </summary>
        private static StandInResponse GetEndpointInfo(StandInRequest request)
        {
            var server = request.Server;
            var body = request.Json() as JObject;
            var serialNumber = body?.Value<string>("SerialNumber");
            if (request.Headers["PlatinumAuthorizationKey"] != Setting(server, "ApiKey") ||
                !Hmac.Matches(request.Headers["PlatinumHmac"], Setting(server, "SecretKey"),
                    new[] { Hmac.Field("Entropy", body?.Value<string>("Entropy")), Hmac.Field("SerialNumber", serialNumber) }))
            {
                server.Log(Area, $"GetEndpointInfo for {serialNumber}: API key or HMAC wrong, refused");
                return StandInResponse.Status(401);
            }

            var created = DateTime.UtcNow;
            var expires = created.AddMinutes(double.Parse(Setting(server, "TokenLifetimeMinutes"), CultureInfo.InvariantCulture));
            var hub = Setting(server, "EventHubName");
            server.Log(Area, $"GetEndpointInfo for {serialNumber}, GeoID {body.Value<string>("GeoID")}: HMAC ok");
            return StandInResponse.Json(new[]
            {
                new
                {
                    NamespaceUrl = server.BaseUrl + "telemetry/",
                    EventHubName = hub,
                    RuleName = Setting(server, "EventHubKeyName"),
                    Token = Token(server, hub, serialNumber, expires),
                    CreatedUtc = created,
                    ExpiresUtc = expires,
                    Publisher = serialNumber,
                    ParitionCount = 1,
                    Priority = 1,
                    ProtocolOrder = Setting(server, "ProtocolOrder")
                }
            });
        }

        /// <summary>
        /// The Event Hub's REST send with the SAS token handed out for this publisher. A real-time
        /// send posts one event (PROTO: HTTPS); the batch job posts
        /// application/vnd.microsoft.servicebus.json, a list of {Body, UserProperties}.
        /// </summary>
        private StandInResponse Publish(StandInRequest request)
        {
            var server = request.Server;
            var hub = request.RouteValues["hub"];
            var publisher = request.RouteValues["publisher"];
            if (!CheckToken(server, request.Headers["Authorization"], hub, publisher))
            {
                server.Log(Area, $"publish to {hub} as {publisher}: SAS token wrong or expired, refused");
                return StandInResponse.Status(401);
            }

            var batch = (request.Headers["Content-Type"] ?? string.Empty).StartsWith("application/vnd.microsoft.servicebus.json", StringComparison.OrdinalIgnoreCase);
            var events = batch
                ? ((JArray)request.Json()).Select(e => (JObject)JToken.Parse(e.Value<string>("Body"))).ToList()
                : new List<JObject> { (JObject)request.Json() };

            lock (_received)
            {
                foreach (var e in events)
                {
                    e["_Received"] = new JObject
                    {
                        ["Mode"] = batch ? "Batch" : "RealTime",
                        ["Publisher"] = publisher,
                        ["Utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    };
                    _received.Add(e);
                    server.Log(Area, $"{(batch ? "batch" : "real-time")} event {e.Value<string>("ET")} from {publisher}: {e.ToString(Newtonsoft.Json.Formatting.None)}");
                }
            }
            return StandInResponse.Status(201);
        }

        /// <summary>Every event received so far, in order, each with _Received (Mode, Publisher, Utc).</summary>
        private StandInResponse Events(StandInRequest request)
        {
            lock (_received)
            {
                return StandInResponse.Json(new JArray(_received.Select(e => e.DeepClone())));
            }
        }

        /// <summary>
        /// An Event Hubs SAS token: "SharedAccessSignature sr=&lt;resource&gt;&amp;sig=&lt;HMAC-SHA256 of
        /// resource\nexpiry&gt;&amp;se=&lt;expiry&gt;&amp;skn=&lt;key name&gt;" for the publisher's resource.
        /// </summary>
        private static string Token(StandInServer server, string hub, string publisher, DateTime expires) =>
            SasToken.Create(Resource(server, hub, publisher), Setting(server, "EventHubKey"), Setting(server, "EventHubKeyName"), expires);

        private static bool CheckToken(StandInServer server, string token, string hub, string publisher) =>
            SasToken.Check(token, Resource(server, hub, publisher), Setting(server, "EventHubKey"));

        private static string Resource(StandInServer server, string hub, string publisher) =>
            $"{server.BaseUrl}telemetry/{hub}/publishers/{publisher}".ToLowerInvariant();
    }
}
