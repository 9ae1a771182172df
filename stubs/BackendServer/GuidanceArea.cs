// Stand-in for the guidance service of the SA plug-in (SAPlugin's GuidanceAPI): request-guidance, get-requested-guidance and the icons, answered from data/guidance/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    /// <summary>
    /// data/guidance/settings.json holds the Basic credential the client sends (UserName,
    /// Password); data/guidance/servicetags.json maps a service tag to
    /// {CompleteAfterSeconds, Guidance: [GuidanceJSON entries]}; data/guidance/icons/ holds the
    /// icons. An icon given as a bare file name is handed out as a URL of this server.
    /// </summary>
    public sealed class GuidanceArea : IServiceArea
    {
        private const string Area = "guidance";
        private const string Base = "/softwareassistant/api/v1/";

        /// <summary>Service tag (no case) -> when its guidance request was made.</summary>
        private readonly Dictionary<string, DateTime> _requests = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public void Register(StandInServer server)
        {
            server.Route("POST", Base + "request-guidance", RequestGuidance);
            server.Route("GET", Base + "servicetag/{tag}/get-requested-guidance", GetRequestedGuidance);
            server.Route("GET", "/softwareassistant/icons/{file}", Icon);
        }

        private static bool Authorized(StandInRequest request)
        {
            var settings = (JObject)request.Server.ReadData("guidance/settings.json");
            var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(settings.Value<string>("UserName") + ":" + settings.Value<string>("Password")));
            return request.Headers["Authorization"] == expected;
        }

        /// <summary>
        /// Body {"ServiceTag", "Locale"}. 201 starts a request for the tag, 409 when one exists,
        /// 400 without a service tag, 401 with another credential.
        /// </summary>
        private StandInResponse RequestGuidance(StandInRequest request)
        {
            var server = request.Server;
            if (!Authorized(request))
            {
                server.Log(Area, "request-guidance: credential wrong, refused");
                return StandInResponse.Status(401);
            }

            JObject body;
            try
            {
                body = request.Json() as JObject;
            }
            catch (Exception)
            {
                body = null;
            }

            var tag = body?.Value<string>("ServiceTag");
            if (string.IsNullOrEmpty(tag))
            {
                server.Log(Area, "request-guidance: no service tag");
                return StandInResponse.Text("ServiceTag is required", 400);
            }

            lock (_requests)
            {
                if (_requests.ContainsKey(tag))
                {
                    server.Log(Area, $"request-guidance for {tag}, locale {body.Value<string>("Locale")}: exists (409)");
                    return StandInResponse.Status(409);
                }
                _requests[tag] = DateTime.UtcNow;
            }

            server.Log(Area, $"request-guidance for {tag}, locale {body.Value<string>("Locale")}: created (201)");
            return StandInResponse.Status(201);
        }

        /// <summary>
        /// 404 when no request was made for the tag, 417 while it is not complete
        /// (CompleteAfterSeconds after the request), 204 when the tag has no guidance, otherwise
        /// 200 with the JSON array.
        /// </summary>
        private StandInResponse GetRequestedGuidance(StandInRequest request)
        {
            var server = request.Server;
            var tag = request.RouteValues["tag"];
            if (!Authorized(request))
            {
                server.Log(Area, $"get-requested-guidance for {tag}: credential wrong, refused");
                return StandInResponse.Status(401);
            }

            DateTime requested;
            lock (_requests)
            {
                if (!_requests.TryGetValue(tag, out requested))
                {
                    server.Log(Area, $"get-requested-guidance for {tag}: no request (404)");
                    return StandInResponse.Status(404);
                }
            }

            var entry = ((JObject)server.ReadData("guidance/servicetags.json")).Properties()
                .FirstOrDefault(p => string.Equals(p.Name, tag, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            var completeAfter = entry?.Value<double?>("CompleteAfterSeconds") ?? 0;
            if (DateTime.UtcNow < requested.AddSeconds(completeAfter))
            {
                server.Log(Area, $"get-requested-guidance for {tag}: not complete (417)");
                return StandInResponse.Status(417);
            }

            var guidance = entry?["Guidance"] as JArray;
            if (guidance == null || guidance.Count == 0)
            {
                server.Log(Area, $"get-requested-guidance for {tag}: no guidance (204)");
                return StandInResponse.Status(204);
            }

            guidance = (JArray)guidance.DeepClone();
            foreach (var item in guidance.OfType<JObject>())
            {
                var icon = item.Value<string>("icon");
                if (!string.IsNullOrEmpty(icon) && !Uri.IsWellFormedUriString(icon, UriKind.Absolute))
                {
                    item["icon"] = server.BaseUrl + "softwareassistant/icons/" + Uri.EscapeDataString(icon);
                }
            }

            server.Log(Area, $"get-requested-guidance for {tag}: {guidance.Count} (200): " + string.Join(", ", guidance.Select(g => g.Value<string>("name"))));
            return StandInResponse.Json(guidance);
        }

        /// <summary>The file data/guidance/icons/{file}; 404 when there is none.</summary>
        private static StandInResponse Icon(StandInRequest request)
        {
            var folder = request.Server.DataPath(Path.Combine("guidance", "icons")) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(folder, request.RouteValues["file"]));
            if (!path.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(path))
            {
                request.Server.Log(Area, $"{request.Path}: no such icon");
                return StandInResponse.Status(404);
            }

            request.Server.Log(Area, $"{request.Path}: {new FileInfo(path).Length} bytes");
            return StandInResponse.Bytes(File.ReadAllBytes(path), "image/png");
        }
    }
}
