// Stand-in for the fulfilment service of the Cirrus plug-in (CirrusPlugin's FulfillmentConnection): entitlements and pending downloads of data/fulfillment/devices.json for the service tag in X-Torritix-STP, the files of data/fulfillment/files/, the app config, and every download request and status report recorded (log, and GET /fulfillment/reports).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    public sealed class FulfillmentArea : IServiceArea
    {
        private const string Area = "fulfillment";
        private readonly List<JObject> _requests = new List<JObject>();
        private readonly List<JObject> _statuses = new List<JObject>();

        public void Register(StandInServer server)
        {
            server.Route("GET", "/fulfillment/entitlements", Entitlements);
            server.Route("GET", "/fulfillment/downloads/pending", PendingDownloads);
            server.Route("POST", "/fulfillment/entitlements/{id}/requestdownload", RequestDownload);
            server.Route("POST", "/fulfillment/entitlements/{id}/downloadstatus", UpdateDownloadStatus);
            server.Route("GET", "/fulfillment/appconfig", AppConfig);
            server.Route("GET", "/fulfillment/haswork", HasWork);
            server.Route("POST", "/fulfillment/log", SendLog);
            server.Route("GET", "/fulfillment/files/{file}", File);
            server.Route("GET", "/fulfillment/reports", Reports);
        }

        /// <summary>
        /// The service tag of X-Torritix-STP ("time|TORRITIX1|tag|vendor|name|baseboard|product"),
        /// or null when the header has not that form.
        /// </summary>
        private static string ServiceTag(StandInRequest request)
        {
            var parts = (request.Headers["X-Torritix-STP"] ?? string.Empty).Split('|');
            return parts.Length >= 3 && parts[1] == "TORRITIX1" && parts[2].Length > 0 ? parts[2] : null;
        }

        /// <summary>The device's entry of data/fulfillment/devices.json (empty when it has none).</summary>
        private static JObject Device(StandInServer server, string serviceTag) =>
            ((JObject)server.ReadData("fulfillment/devices.json"))[serviceTag] as JObject ?? new JObject();

        private static StandInResponse NoServiceTag(StandInRequest request)
        {
            request.Server.Log(Area, $"{request.Method} {request.Path}: no service tag in X-Torritix-STP, refused");
            return StandInResponse.Status(400);
        }

        private static StandInResponse Entitlements(StandInRequest request)
        {
            var tag = ServiceTag(request);
            if (tag == null)
            {
                return NoServiceTag(request);
            }

            var entitlements = Device(request.Server, tag)["Entitlements"] as JArray ?? new JArray();
            request.Server.Log(Area, $"entitlements for {tag} (client version {request.Headers["X-Torritix-CirrusClientVersion"]}): {entitlements.Count}");
            return StandInResponse.Json(entitlements);
        }

        /// <summary>
        /// The device's pending downloads. A location or icon not starting with http is a file of
        /// data/fulfillment/files/ and becomes its URL on this server; a download without Hash gets
        /// the SHA-256 (hex) and Size of its first such file.
        /// </summary>
        private static StandInResponse PendingDownloads(StandInRequest request)
        {
            var server = request.Server;
            var tag = ServiceTag(request);
            if (tag == null)
            {
                return NoServiceTag(request);
            }

            var downloads = (JArray)(Device(server, tag)["PendingDownloads"] as JArray ?? new JArray()).DeepClone();
            foreach (JObject download in downloads)
            {
                var locations = download["DownloadLocations"] as JArray ?? new JArray();
                var file = locations.Select(l => (string)l).FirstOrDefault(l => !string.IsNullOrEmpty(l) && !IsUrl(l));
                download["DownloadLocations"] = new JArray(locations.Select(l => Url(server, (string)l)));
                if (download["IconURL"] != null)
                {
                    download["IconURL"] = Url(server, download.Value<string>("IconURL"));
                }

                var path = file == null ? null : FilePath(server, file);
                if (string.IsNullOrEmpty(download.Value<string>("Hash")) && path != null && System.IO.File.Exists(path))
                {
                    using (var sha = SHA256.Create())
                    {
                        var bytes = System.IO.File.ReadAllBytes(path);
                        download["Hash"] = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                        download["Size"] = bytes.LongLength;
                    }
                }
            }

            server.Log(Area, $"pending downloads for {tag}: {downloads.Count}");
            return StandInResponse.Json(downloads);
        }

        /// <summary>Recorded; answers Requested for an entitlement of the device, NotFound otherwise.</summary>
        private StandInResponse RequestDownload(StandInRequest request)
        {
            var tag = ServiceTag(request);
            if (tag == null)
            {
                return NoServiceTag(request);
            }

            var id = request.RouteValues["id"];
            var known = HasEntitlement(request.Server, tag, id);
            lock (_requests)
            {
                _requests.Add(new JObject { ["ServiceTag"] = tag, ["EntitlementId"] = id, ["Utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) });
            }

            request.Server.Log(Area, $"download request for entitlement {id} of {tag}: {(known ? "requested" : "no such entitlement")}");
            return StandInResponse.Json(known ? "Requested" : "NotFound");
        }

        /// <summary>Recorded with the body's Status; answers whether the entitlement is the device's.</summary>
        private StandInResponse UpdateDownloadStatus(StandInRequest request)
        {
            var tag = ServiceTag(request);
            if (tag == null)
            {
                return NoServiceTag(request);
            }

            var id = request.RouteValues["id"];
            var status = ((JObject)request.Json())?.Value<string>("Status");
            lock (_statuses)
            {
                _statuses.Add(new JObject { ["ServiceTag"] = tag, ["EntitlementId"] = id, ["Status"] = status, ["Utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) });
            }

            request.Server.Log(Area, $"download status of entitlement {id} of {tag}: {status}");
            return StandInResponse.Json(HasEntitlement(request.Server, tag, id));
        }

        /// <summary>data/fulfillment/appconfig.json as it is.</summary>
        private static StandInResponse AppConfig(StandInRequest request)
        {
            var tag = ServiceTag(request);
            if (tag == null)
            {
                return NoServiceTag(request);
            }

            var config = request.Server.ReadData("fulfillment/appconfig.json");
            request.Server.Log(Area, $"app config for {tag}: {config.ToString(Newtonsoft.Json.Formatting.None)}");
            return StandInResponse.Json(config);
        }

        private static StandInResponse HasWork(StandInRequest request)
        {
            var tag = ServiceTag(request);
            if (tag == null)
            {
                return NoServiceTag(request);
            }

            var pending = Device(request.Server, tag)["PendingDownloads"] as JArray;
            return StandInResponse.Json(pending != null && pending.Count > 0 ? "WorkPending" : "NoWork");
        }

        private static StandInResponse SendLog(StandInRequest request)
        {
            request.Server.Log(Area, $"log from {ServiceTag(request)}: {request.BodyBytes.Length} bytes");
            return StandInResponse.Json(true);
        }

        /// <summary>A file of data/fulfillment/files/ as it is; 404 when there is none.</summary>
        private static StandInResponse File(StandInRequest request)
        {
            var path = FilePath(request.Server, request.RouteValues["file"]);
            if (path == null || !System.IO.File.Exists(path))
            {
                request.Server.Log(Area, $"{request.Path}: no such file");
                return StandInResponse.Status(404);
            }

            request.Server.Log(Area, $"{request.Path}: {new FileInfo(path).Length} bytes");
            return StandInResponse.Bytes(System.IO.File.ReadAllBytes(path), "application/octet-stream");
        }

        /// <summary>The download requests and status reports received so far, in order.</summary>
        private StandInResponse Reports(StandInRequest request)
        {
            lock (_requests)
            lock (_statuses)
            {
                return StandInResponse.Json(new JObject
                {
                    ["DownloadRequests"] = new JArray(_requests.Select(r => r.DeepClone())),
                    ["DownloadStatuses"] = new JArray(_statuses.Select(s => s.DeepClone()))
                });
            }
        }

        private static bool HasEntitlement(StandInServer server, string serviceTag, string id) =>
            (Device(server, serviceTag)["Entitlements"] as JArray ?? new JArray()).Any(e => (string)e["ID"] == id);

        private static bool IsUrl(string location) =>
            location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        private static string Url(StandInServer server, string location) =>
            string.IsNullOrEmpty(location) || IsUrl(location) ? location : server.BaseUrl + "fulfillment/files/" + Uri.EscapeDataString(location);

        /// <summary>The path of a file name in data/fulfillment/files/, or null when it leaves that folder.</summary>
        private static string FilePath(StandInServer server, string file)
        {
            var folder = server.DataPath("fulfillment/files") + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(folder, file));
            return path.StartsWith(folder, StringComparison.Ordinal) ? path : null;
        }
    }
}
