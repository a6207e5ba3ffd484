/*
 * Stand-in for Microsoft Graph, which can't be reached here: the OneDrive calls this plug-in makes, served by an
 * HttpListener on 127.0.0.1 from a drive kept in a local folder. An item's id is "01" and its path in that folder,
 * in hex. Point the plug-in at it with ONEDRIVE_GRAPH_ROOT set to its GraphRoot.
 * Start: GraphStandIn <port> <drive folder> <the user's mail>
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GraphStandIn
{
    public sealed class GraphServer : IDisposable
    {
        private const string ItemsPath = "/v1.0/me/drive/items/";
        private const string UploadPath = "/upload/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, UploadSession> _sessions = new ConcurrentDictionary<string, UploadSession>();
        private readonly string _prefix;
        private readonly string _driveFolder;
        private readonly string _mail;

        private class UploadSession
        {
            public string Path;
            public readonly MemoryStream Data = new MemoryStream();
        }

        public GraphServer(int port, string driveFolder, string mail)
        {
            _prefix = $"http://127.0.0.1:{port}/";
            _driveFolder = driveFolder;
            _mail = mail;
            _listener.Prefixes.Add(_prefix);
        }

        public string GraphRoot => _prefix + "v1.0";

        public int UploadSessionCount => _sessions.Count;

        public static void Main(string[] args)
        {
            using (var server = new GraphServer(int.Parse(args[0]), args[1], args[2]))
            {
                server.Start();
                Console.WriteLine($"Graph stand-in: ONEDRIVE_GRAPH_ROOT={server.GraphRoot}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            Directory.CreateDirectory(_driveFolder);
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var authorization = context.Request.Headers["Authorization"] ?? string.Empty;
                // Any header of the form "Bearer" followed by some text passes, and no token is
                // checked; Microsoft Graph validates the token and answers 401 to an invalid one.
                // Upload URLs need the header here too, while Graph's upload URLs are
                // pre-authenticated and take none.
                if (!authorization.StartsWith("Bearer ") || authorization.Trim() == "Bearer")
                {
                    response.StatusCode = 401;
                }
                else
                {
                    Route(context.Request, response);
                }
            }
            catch (Exception)
            {
                response.StatusCode = 400;
            }
            finally
            {
                response.Close();
            }
        }

        private void Route(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var method = request.HttpMethod;
            if (path == "/v1.0/me" && method == "GET")
            {
                // This reply carries only mail; Graph's user resource also has id, displayName and
                // more.
                Json(response, new JObject { ["mail"] = _mail });
            }
            else if (path == "/v1.0/me/drive/root" && method == "GET")
            {
                Json(response, Item(""));
            }
            else if (path.StartsWith(ItemsPath))
            {
                RouteItem(request, response, path.Substring(ItemsPath.Length));
            }
            else if (path.StartsWith(UploadPath))
            {
                var sessionId = path.Substring(UploadPath.Length);
                if (method == "PUT")
                {
                    PutChunk(request, response, sessionId);
                }
                else if (method == "DELETE")
                {
                    response.StatusCode = _sessions.TryRemove(sessionId, out _) ? 204 : 404;
                }
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        // {id}, {id}/children, {id}/content, {folderId}:/{name} and {folderId}:/{name}:/createUploadSession
        private void RouteItem(HttpListenerRequest request, HttpListenerResponse response, string rest)
        {
            var byName = rest.IndexOf(":/", StringComparison.Ordinal);
            if (byName >= 0)
            {
                var folder = PathOf(rest.Substring(0, byName));
                var name = rest.Substring(byName + 2);
                const string createSession = ":/createUploadSession";
                if (name.EndsWith(createSession) && request.HttpMethod == "POST")
                {
                    CreateUploadSession(response, folder, name.Substring(0, name.Length - createSession.Length));
                }
                else
                {
                    Json(response, Directory.Exists(FullPath(folder)) ? Item(Combine(folder, name)) : null);
                }

                return;
            }

            var parts = rest.Split('/');
            var itemPath = PathOf(parts[0]);
            if (parts.Length == 1)
            {
                Json(response, Item(itemPath));
            }
            else if (parts[1] == "children" && Directory.Exists(FullPath(itemPath)))
            {
                // All children come in one reply with no @odata.nextLink, whereas Graph may split
                // a long list into pages.
                var children = Directory.GetFileSystemEntries(FullPath(itemPath)).OrderBy(x => x)
                    .Select(x => Item(Combine(itemPath, Path.GetFileName(x))));
                Json(response, new JObject { ["value"] = new JArray(children) });
            }
            else if (parts[1] == "content" && File.Exists(FullPath(itemPath)))
            {
                // The bytes are sent directly; Graph answers a content request with a 302 redirect
                // to a download URL that serves them.
                SendContent(request, response, File.ReadAllBytes(FullPath(itemPath)));
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private JObject Item(string path)
        {
            var fullPath = FullPath(path);
            // An item has only id, name, webUrl, size and a folder or file facet; Graph's
            // driveItem also has dates, parentReference and more.
            var item = new JObject
            {
                ["id"] = IdOf(path),
                ["name"] = path == "" ? "root" : Path.GetFileName(path),
                ["webUrl"] = _prefix + "drive/" + Uri.EscapeUriString(path)
            };
            if (Directory.Exists(fullPath))
            {
                item["size"] = 0;
                item["folder"] = new JObject { ["childCount"] = Directory.GetFileSystemEntries(fullPath).Length };
            }
            else if (File.Exists(fullPath))
            {
                item["size"] = new FileInfo(fullPath).Length;
                item["file"] = new JObject();
            }
            else
            {
                return null;
            }

            return item;
        }

        private void CreateUploadSession(HttpListenerResponse response, string folder, string name)
        {
            if (!Directory.Exists(FullPath(folder)))
            {
                response.StatusCode = 404;
                return;
            }

            var sessionId = Guid.NewGuid().ToString("N");
            _sessions[sessionId] = new UploadSession { Path = Combine(folder, name) };
            Json(response, new JObject { ["uploadUrl"] = _prefix + UploadPath.TrimStart('/') + sessionId });
        }

        // Content-Range: bytes {from}-{to}/{total}; a fragment must follow on from the bytes already received
        private void PutChunk(HttpListenerRequest request, HttpListenerResponse response, string sessionId)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                response.StatusCode = 404;
                return;
            }

            var range = request.Headers["Content-Range"].Substring("bytes ".Length).Split('-', '/').Select(long.Parse).ToArray();
            lock (session)
            {
                if (range[0] != session.Data.Length)
                {
                    response.StatusCode = 416;
                    return;
                }

                request.InputStream.CopyTo(session.Data);
                if (session.Data.Length < range[2])
                {
                    Json(response, new JObject { ["nextExpectedRanges"] = new JArray($"{session.Data.Length}-") }, 202);
                    return;
                }

                _sessions.TryRemove(sessionId, out _);
                File.WriteAllBytes(FullPath(session.Path), session.Data.ToArray());
            }

            Json(response, Item(session.Path), 201);
        }

        // Range: bytes={from}-{to} gets those bytes (206); no Range gets them all
        private static void SendContent(HttpListenerRequest request, HttpListenerResponse response, byte[] content)
        {
            long from = 0, to = content.Length - 1;
            var range = request.Headers["Range"];
            if (range != null)
            {
                var bounds = range.Substring("bytes=".Length).Split('-');
                from = long.Parse(bounds[0]);
                to = bounds[1] == "" ? to : Math.Min(long.Parse(bounds[1]), to);
                if (from > to)
                {
                    response.StatusCode = 416;
                    return;
                }

                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{content.Length}");
            }

            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(content, (int)from, (int)(to - from + 1));
        }

        private static void Json(HttpListenerResponse response, JObject body, int statusCode = 200)
        {
            if (body == null)
            {
                // A missing item gets a bare 404; Graph's error replies carry a JSON error object.
                response.StatusCode = 404;
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private string FullPath(string path) => Path.Combine(_driveFolder, path);

        private static string Combine(string folder, string name) => folder == "" ? name : folder + "/" + name;

        private static string IdOf(string path) => "01" + BitConverter.ToString(Encoding.UTF8.GetBytes(path)).Replace("-", "");

        private static string PathOf(string id) =>
            Encoding.UTF8.GetString(Enumerable.Range(1, id.Length / 2 - 1).Select(i => Convert.ToByte(id.Substring(2 * i, 2), 16)).ToArray());
    }
}
