// Stand-in for the message-sync back end (ClientServerCommunication's ServerApi, MessageSyncPlugin): endpoint lookup (HMAC), the Event Hub publish over REST, and get-client-response with the server messages of data/messagesync/envelopes.json.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    public sealed class MessageSyncArea : IServiceArea
    {
        private const string Area = "messagesync";

        public void Register(StandInServer server)
        {
            server.Route("POST", "/api/endpointinfo", EndPointInfo);
            server.Route("POST", "/eventhub/{hub}/publishers/{publisher}/messages", Publish);
            server.Route("POST", "/api/getclientresponse", GetClientResponse);
        }

        /// <summary>
        /// Endpoint lookup: D3AuthorizationKey is the API key, D3Hmac the HMAC of the body's
        /// ClientID and Entropy (the fields of ClientServerCommunication's SecurityRequest.ToNameValueCollection) with the
        /// secret key. Answers one EndPointInfo: the Event Hub on this server (http, so the client's
        /// AMQP send fails and its REST fallback posts here), a SAS token for the client as
        /// publisher, and this server as GetClientResponseURL.
        /// </summary>
        private static StandInResponse EndPointInfo(StandInRequest request)
        {
            var server = request.Server;
            var body = (JObject)request.Json();
            var clientId = body?.Value<string>("ClientID");
            if (!CheckApiKey(request) ||
                !Hmac.Matches(request.Headers["D3Hmac"], server.Setting("SecretKey"),
                    new[] { Hmac.Field("ClientID", clientId), Hmac.Field("Entropy", body?.Value<string>("Entropy")) }))
            {
                server.Log(Area, $"endpoint lookup from client {clientId}: API key or HMAC wrong, refused");
                return StandInResponse.Status(401);
            }

            var created = DateTime.UtcNow;
            var expires = created.AddHours(1);
            var eventHub = server.Setting("EventHubName");
            server.Log(Area, $"endpoint lookup from client {clientId}, GeoID {body.Value<string>("GeoID")}: HMAC ok");
            return StandInResponse.Json(new[]
            {
                new
                {
                    NamespaceUrl = server.BaseUrl + "eventhub/",
                    EventHubName = eventHub,
                    RuleName = server.Setting("EventHubKeyName"),
                    Publisher = clientId,
                    Token = Token(server, eventHub, clientId, expires),
                    CreatedUtc = created,
                    ExpiresUtc = expires,
                    ParitionCount = 1,
                    Priority = 1,
                    GetClientResponseURL = server.BaseUrl
                }
            });
        }

        /// <summary>
        /// The Event Hub's REST send: Authorization is the SAS token handed out for this publisher;
        /// the body is the MessageSyncRequest, which is logged.
        /// </summary>
        private static StandInResponse Publish(StandInRequest request)
        {
            var server = request.Server;
            var hub = request.RouteValues["hub"];
            var publisher = request.RouteValues["publisher"];
            if (!CheckToken(server, request.Headers["Authorization"], hub, publisher))
            {
                server.Log(Area, $"publish to {hub} as {publisher}: SAS token wrong or expired, refused");
                return StandInResponse.Status(401);
            }

            var sync = (JObject)request.Json();
            server.Log(Area, $"publish to {hub} as {publisher}: message sync request of client {sync.Value<string>("ClientId")}, version {sync.Value<string>("ClientVersion")}, data center {sync.Value<int>("DataCenterId")}");

            var metadata = Items(sync, "ChangedMetadataMessage", "MetadataChanges");
            server.Log(Area, $"  metadata ({metadata.Length}): " + string.Join(", ", metadata.Select(m =>
                $"{m["Field"]?.Value<string>("Name")}={m["Field"]?.Value<string>("Value")}{(m.Value<bool>("ValueHasChanged") ? " (changed)" : "")}")));

            var plugins = Items(sync, "InstalledPlugInsMessage", "InstalledPlugIns");
            server.Log(Area, $"  plug-ins ({plugins.Length}): " + string.Join(", ", plugins.Select(p =>
                $"{p.Value<string>("PluginName")} {p.Value<string>("PluginVersion")}{(p.Value<bool>("ValueHasChanged") ? " (changed)" : "")}")));

            var statuses = Items(sync, "ServerMessageStatusesMessage", "ServerMessageStatuses");
            server.Log(Area, $"  message statuses ({statuses.Length}): " + string.Join(", ", statuses.Select(s =>
                $"{s.Value<string>("MessageId")}={s["Status"]}")));

            var errors = sync["NewErrorsMessage"]?["ErrorChanges"] as JArray ?? new JArray();
            server.Log(Area, $"  errors ({errors.Count})");
            foreach (var error in errors)
            {
                server.Log(Area, $"    {error}");
            }

            return StandInResponse.Status(201);
        }

        /// <summary>
        /// Get-client-response: D3Hmac is the request's Hash, the HMAC of ClientID and Entropy (the
        /// request's RandomString) keyed with the device's shared secret (hex SHA-256 of the client
        /// id; Torritix.D3.WinSvc.Security.HmacHelper). Answers the envelopes of
        /// data/messagesync/envelopes.json meant for this client (no ClientIds, or this client among
        /// them). A message's Properties and ManifestItems are Core's [Serializable] NeonField and
        /// ManifestItem, which the client's JSON formatter reads by their fields, so they are written
        /// that way: each key K as "&lt;K&gt;k__BackingField".
        /// </summary>
        private static StandInResponse GetClientResponse(StandInRequest request)
        {
            var server = request.Server;
            var sync = (JObject)request.Json();
            Guid.TryParse(sync?.Value<string>("ClientId"), out var clientId);
            var sharedSecret = SharedSecret(clientId);
            if (!CheckApiKey(request) ||
                !Hmac.Matches(request.Headers["D3Hmac"], sharedSecret,
                    new[] { Hmac.Field("ClientID", clientId.ToString()), Hmac.Field("Entropy", sync?.Value<string>("RandomString")) }))
            {
                server.Log(Area, $"get client response for client {clientId}: API key or HMAC wrong, refused");
                return StandInResponse.Status(401);
            }

            var envelopes = new JArray(((JArray)server.ReadData("messagesync/envelopes.json"))
                .Cast<JObject>()
                .Where(e => !(e["ClientIds"] is JArray ids) || ids.Any(id => Guid.TryParse(id.Value<string>(), out var g) && g == clientId))
                .Select(e =>
                {
                    var copy = (JObject)e.DeepClone();
                    copy.Remove("ClientIds");
                    foreach (var list in (copy["Messages"] as JArray ?? new JArray()).SelectMany(m => new[] { m["Properties"], m["ManifestItems"] }).OfType<JArray>())
                    {
                        foreach (var item in list.OfType<JObject>().ToList())
                        {
                            item.Replace(new JObject(item.Properties().Select(p => new JProperty($"<{p.Name}>k__BackingField", p.Value))));
                        }
                    }

                    return copy;
                }));

            server.Log(Area, $"get client response for client {clientId}: HMAC ok, {envelopes.Count} envelopes: " + string.Join(", ", envelopes.Select(e =>
                $"{e.Value<string>("Name")} ({string.Join(", ", (e["Messages"] as JArray ?? new JArray()).Select(m => m.Value<string>("MessageId")))})")));
            return StandInResponse.Json(envelopes);
        }

        private static bool CheckApiKey(StandInRequest request) =>
            request.Headers["D3AuthorizationKey"] == request.Server.Setting("ApiKey");

        private static JToken[] Items(JObject sync, string message, string list) =>
            (sync[message]?[list] as JArray)?.ToArray() ?? new JToken[0];

        private static string SharedSecret(Guid clientId)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(clientId.ToString()))).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// An Event Hubs SAS token: "SharedAccessSignature sr=&lt;resource&gt;&amp;sig=&lt;HMAC-SHA256 of
        /// resource\nexpiry&gt;&amp;se=&lt;expiry&gt;&amp;skn=&lt;key name&gt;" for the publisher's resource.
        /// </summary>
        private static string Token(StandInServer server, string hub, string publisher, DateTime expires) =>
            SasToken.Create(Resource(server, hub, publisher), server.Setting("EventHubKey"), server.Setting("EventHubKeyName"), expires);

        private static bool CheckToken(StandInServer server, string token, string hub, string publisher) =>
            SasToken.Check(token, Resource(server, hub, publisher), server.Setting("EventHubKey"));

        private static string Resource(StandInServer server, string hub, string publisher) =>
            $"{server.BaseUrl}eventhub/{hub}/publishers/{publisher}".ToLowerInvariant();
    }
}
