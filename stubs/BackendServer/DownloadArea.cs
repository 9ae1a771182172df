// Stand-in for the maker's download server (the files that the download plug-in's BITS jobs fetch): serves the files of data/downloads/, whole or in the byte range asked for, at the rate of data/downloads/settings.json.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    public sealed class DownloadArea : IServiceArea
    {
        private const string Area = "downloads";

        public void Register(StandInServer server)
        {
            server.Route("GET", "/downloads/{file}", Download);
        }

        /// <summary>
        /// The file data/downloads/{file}, or the part a "Range: bytes=first-[last]" header asks for
        /// (206 with Content-Range; 416 past the end); 404 when there is none. Each answer takes the
        /// time its bytes need at BytesPerSecond (no wait when it is 0 or absent).
        /// </summary>
        private static StandInResponse Download(StandInRequest request)
        {
            var server = request.Server;
            var folder = server.DataPath("downloads") + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(folder, request.RouteValues["file"]));
            if (!path.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(path))
            {
                server.Log(Area, $"{request.Path}: no such file");
                return StandInResponse.Status(404);
            }

            var bytes = File.ReadAllBytes(path);
            long first = 0, last = bytes.Length - 1;
            var range = Regex.Match(request.Headers["Range"] ?? string.Empty, @"^bytes=(\d+)-(\d*)$");
            if (range.Success)
            {
                first = long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
                if (range.Groups[2].Length > 0)
                {
                    last = Math.Min(last, long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture));
                }
                if (first >= bytes.Length || first > last)
                {
                    server.Log(Area, $"{request.Path}: range {range.Value} outside {bytes.Length} bytes");
                    var outside = StandInResponse.Status(416);
                    outside.Headers["Content-Range"] = "bytes */" + bytes.Length;
                    return outside;
                }
            }

            var body = new byte[last - first + 1];
            Array.Copy(bytes, first, body, 0, body.Length);
            var rate = File.Exists(server.DataPath("downloads/settings.json"))
                ? ((JObject)server.ReadData("downloads/settings.json")).Value<long?>("BytesPerSecond") ?? 0
                : 0;
            if (rate > 0)
            {
                Thread.Sleep((int)(body.Length * 1000L / rate));
            }

            server.Log(Area, $"{request.Path}: bytes {first}-{last} of {bytes.Length}");
            var response = StandInResponse.Bytes(body, "application/octet-stream", range.Success ? 206 : 200);
            if (range.Success)
            {
                response.Headers["Content-Range"] = $"bytes {first}-{last}/{bytes.Length}";
            }
            return response;
        }
    }
}
