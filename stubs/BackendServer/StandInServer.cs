// Stand-in for the maker's back-end servers: an HttpListener on 127.0.0.1 that routes each request to the handler of a service area (IServiceArea classes, e.g. MessageSyncArea).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    /// <summary>
    /// One service area of the back end (message sync, telemetry, ...). Every non-abstract class
    /// of this assembly that implements it is created once at start and registers its routes, so a
    /// new area is a new file with such a class.
    /// </summary>
    public interface IServiceArea
    {
        void Register(StandInServer server);
    }

    public delegate StandInResponse RouteHandler(StandInRequest request);

    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<RouteEntry> _routes = new List<RouteEntry>();
        private readonly TextWriter _log;
        private Thread _thread;

        public StandInServer(int port, string dataFolder, TextWriter log)
        {
            Port = port;
            DataFolder = Path.GetFullPath(dataFolder);
            _log = TextWriter.Synchronized(log ?? TextWriter.Null);
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);

            foreach (var type in typeof(StandInServer).Assembly.GetTypes()
                .Where(t => typeof(IServiceArea).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                ((IServiceArea)Activator.CreateInstance(type)).Register(this);
            }
        }

        public int Port { get; }

        /// <summary>Where the areas read their data files.</summary>
        public string DataFolder { get; }

        /// <summary>"http://127.0.0.1:{port}/", for URLs handed back to the client.</summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Adds a route. The path is matched without case; a segment written {name} matches any
        /// segment and is handed to the handler in StandInRequest.RouteValues.
        /// </summary>
        public void Route(string method, string path, RouteHandler handler)
        {
            _routes.Add(new RouteEntry(method, path, handler));
        }

        public void Log(string area, string message)
        {
            _log.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{area}] {message}");
        }

        /// <summary>The path of a file in the data folder.</summary>
        public string DataPath(string relativePath) => Path.Combine(DataFolder, relativePath);

        /// <summary>A JSON file of the data folder, read anew on each call.</summary>
        public JToken ReadData(string relativePath) => JToken.Parse(File.ReadAllText(DataPath(relativePath), Encoding.UTF8));

        /// <summary>A value of data/settings.json (API keys, secrets, names).</summary>
        public string Setting(string name) => ((JObject)ReadData("settings.json")).Value<string>(name);

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true, Name = "BackendServer" };
            _thread.Start();
            Log("server", $"listening on {BaseUrl}, data in {DataFolder}, {_routes.Count} routes");
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
                Log("server", "stopped");
            }
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            StandInResponse response;
            try
            {
                var request = new StandInRequest(context.Request, this);
                var match = _routes.Select(r => new { Route = r, Values = r.Match(context.Request.HttpMethod, path) }).FirstOrDefault(m => m.Values != null);
                if (match == null)
                {
                    Log("server", $"{context.Request.HttpMethod} {path}: no route");
                    response = StandInResponse.Status(404);
                }
                else
                {
                    request.RouteValues = match.Values;
                    response = match.Route.Handler(request);
                }
            }
            catch (Exception e)
            {
                Log("server", $"{context.Request.HttpMethod} {path}: {e}");
                response = StandInResponse.Text(e.Message, 500);
            }

            try
            {
                context.Response.StatusCode = response.StatusCode;
                context.Response.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                {
                    context.Response.AddHeader(header.Key, header.Value);
                }
                context.Response.ContentLength64 = response.Body.Length;
                context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Log("server", $"{context.Request.HttpMethod} {path}: reply failed: {e.Message}");
            }
        }

        private sealed class RouteEntry
        {
            private readonly string _method;
            private readonly string[] _segments;

            public RouteEntry(string method, string path, RouteHandler handler)
            {
                _method = method;
                _segments = path.Trim('/').Split('/');
                Handler = handler;
            }

            public RouteHandler Handler { get; }

            public Dictionary<string, string> Match(string method, string path)
            {
                var segments = path.Trim('/').Split('/');
                if (!string.Equals(method, _method, StringComparison.OrdinalIgnoreCase) || segments.Length != _segments.Length)
                {
                    return null;
                }

                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < segments.Length; i++)
                {
                    if (_segments[i].StartsWith("{") && _segments[i].EndsWith("}"))
                    {
                        values[_segments[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                    }
                    else if (!string.Equals(_segments[i], segments[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                }
                return values;
            }
        }
    }

    public sealed class StandInRequest
    {
        public StandInRequest(HttpListenerRequest request, StandInServer server)
        {
            Method = request.HttpMethod;
            Path = request.Url.AbsolutePath;
            Query = request.QueryString;
            Headers = request.Headers;
            Server = server;
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                BodyBytes = body.ToArray();
            }
        }

        public string Method { get; }
        public string Path { get; }
        public NameValueCollection Query { get; }
        public NameValueCollection Headers { get; }
        public byte[] BodyBytes { get; }
        public string Body => Encoding.UTF8.GetString(BodyBytes);
        public Dictionary<string, string> RouteValues { get; set; }
        public StandInServer Server { get; }

        /// <summary>The body as JSON (null when empty).</summary>
        public JToken Json() => BodyBytes.Length == 0 ? null : JToken.Parse(Body);
    }

    public sealed class StandInResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; } = "application/json; charset=utf-8";
        public byte[] Body { get; set; } = new byte[0];

        /// <summary>Further headers of the answer (Content-Range, ...).</summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public static StandInResponse Json(object value, int statusCode = 200) =>
            new StandInResponse { StatusCode = statusCode, Body = Encoding.UTF8.GetBytes(value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value)) };

        public static StandInResponse Text(string text, int statusCode = 200) =>
            new StandInResponse { StatusCode = statusCode, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text ?? string.Empty) };

        public static StandInResponse Bytes(byte[] body, string contentType, int statusCode = 200) =>
            new StandInResponse { StatusCode = statusCode, ContentType = contentType, Body = body };

        public static StandInResponse Status(int statusCode) => new StandInResponse { StatusCode = statusCode, ContentType = "text/plain" };
    }
}
