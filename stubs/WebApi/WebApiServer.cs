// Stand-in for Velsavel's servers, which cannot be reached here: the Velsavel web API (a ServiceStack
// service: /auth/credentials, /v1/mobileapp/senddata, /v1/mobileapp/sendchart) used by
// WebApiServiceClient and VelsavelApiClient, and the update server (/Updates/Applications) used by
// UpdateManager and VersionInfo. It listens on 127.0.0.1 only, checks users against its own list,
// keeps sessions in memory, stores each upload as a JSON file and serves updates from a folder
// laid out as <updates>/<app>/<assembly version>/<file>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using ServiceStack;
using ServiceStack.Text;

namespace Velsavel.Stubs.WebApi
{
    public class WebApiServer : IDisposable
    {
        public const string UpdatesPath = "/Updates/Applications";

        readonly Dictionary<string, string> users;
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        readonly Dictionary<string, int> chartIds = new Dictionary<string, int>();
        readonly object sync = new object();
        HttpListener listener;
        Thread thread;
        int fileCount;

        public WebApiServer(IDictionary<string, string> users, string storeFolder, string updatesFolder)
        {
            this.users = new Dictionary<string, string>(users, StringComparer.OrdinalIgnoreCase);
            StoreFolder = Path.GetFullPath(storeFolder);
            UpdatesFolder = updatesFolder == null ? null : Path.GetFullPath(updatesFolder);
        }

        public int Port { get; private set; }
        public string StoreFolder { get; private set; }
        public string UpdatesFolder { get; private set; }
        public TextWriter Log { get; set; }

        /// <summary>Base URL of the web API (WebApiServiceClient, VelsavelApiClient), no trailing slash.</summary>
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Base URL of the update server (UpdateManager).</summary>
        public string UpdatesBaseUrl { get { return BaseUrl + UpdatesPath; } }

        /// <summary>Starts a server; port 0 picks a free one.</summary>
        public static WebApiServer Start(int port, IDictionary<string, string> users, string storeFolder, string updatesFolder)
        {
            var server = new WebApiServer(users, storeFolder, updatesFolder);
            server.Start(port);
            return server;
        }

        public void Start(int port)
        {
            Directory.CreateDirectory(StoreFolder);
            fileCount = Directory.GetFiles(StoreFolder, "*.json").Length;
            for (int attempt = 0; ; attempt++)
            {
                Port = port != 0 ? port : FreePort();
                listener = new HttpListener();
                listener.Prefixes.Add(BaseUrl + "/");
                try
                {
                    listener.Start();
                    break;
                }
                catch (HttpListenerException)
                {
                    listener.Close();
                    if (port != 0 || attempt >= 5)
                        throw;
                }
            }
            thread = new Thread(Run) { IsBackground = true, Name = "WebApiServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener == null)
                return;
            listener.Close();
            thread.Join(5000);
            listener = null;
        }

        public void Dispose()
        {
            Stop();
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Run()
        {
            var l = listener;
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = l.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status;
            try
            {
                status = Route(ctx);
            }
            catch (Exception ex)
            {
                status = SendError(ctx.Response, 500, ex.GetType().Name, ex.Message);
            }
            var log = Log;
            if (log != null)
            {
                lock (sync)
                    log.WriteLine("{0:HH:mm:ss} {1} {2} -> {3}", DateTime.Now, req.HttpMethod, req.Url.AbsolutePath, status);
            }
        }

        int Route(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            var post = req.HttpMethod == "POST";
            if (Is(path, "/auth/credentials") || Is(path, "/auth"))
                return Authenticate(ctx);
            if (Is(path, "/v1/mobileapp/senddata") && post)
                return SendData(ctx);
            if (Is(path, "/v1/mobileapp/sendchart") && post)
                return SendChart(ctx);
            if (path.StartsWith(UpdatesPath + "/", StringComparison.OrdinalIgnoreCase) && req.HttpMethod == "GET")
            {
                var parts = path.Substring(UpdatesPath.Length + 1).Split('/').Select(Uri.UnescapeDataString).ToArray();
                if (parts.Length == 1)
                    return VersionInfo(ctx.Response, parts[0]);
                if (parts.Length == 3)
                    return Download(ctx.Response, parts[0], parts[1], parts[2]);
            }
            return SendError(ctx.Response, 404, "NotFound", "Handler for Request not found: " + req.HttpMethod + " " + path);
        }

        static bool Is(string path, string route)
        {
            return string.Equals(path, route, StringComparison.OrdinalIgnoreCase);
        }

        // --- /auth/credentials: GET with a query string (WebApiServiceClient) or POST with JSON (VelsavelApiClient)

        int Authenticate(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var body = ReadBody(req);
            var form = new AuthRequest();
            if (body.Length > 0)
            {
                if (body.TrimStart().StartsWith("{"))
                    form = body.FromJson<AuthRequest>() ?? form;
                else
                {
                    var f = HttpUtility.ParseQueryString(body);
                    form.UserName = f["username"];
                    form.Password = f["password"];
                    form.RememberMe = f["rememberme"] == "true";
                }
            }
            var userName = form.UserName ?? req.QueryString["username"];
            var password = form.Password ?? req.QueryString["password"];
            var rememberMe = form.RememberMe || string.Equals(req.QueryString["rememberme"], "true", StringComparison.OrdinalIgnoreCase);

            string expected;
            if (string.IsNullOrEmpty(userName) || !users.TryGetValue(userName, out expected) || expected != password)
            {
                ctx.Response.AddHeader("WWW-Authenticate", "credentials realm=\"/auth/credentials\"");
                return SendError(ctx.Response, 401, "Unauthorized", "Invalid UserName or Password");
            }

            var sessionId = NewSessionId();
            lock (sync)
                sessions[sessionId] = userName;
            // Both cookies carry the same id and neither gets an expiry. ServiceStack instead
            // gives ss-id and ss-pid different random ids and makes ss-pid a permanent cookie.
            var cookies = new List<string> { "ss-id=" + sessionId, "ss-pid=" + sessionId };
            if (rememberMe)
                cookies.Add("ss-opt=perm");
            foreach (var c in cookies)
                ctx.Response.Headers.Add("Set-Cookie", c + "; path=/; HttpOnly");

            return SendJson(ctx.Response, 200, new AuthResponse
            {
                UserId = (users.Keys.ToList().FindIndex(u => string.Equals(u, userName, StringComparison.OrdinalIgnoreCase)) + 1).ToString(),
                SessionId = sessionId,
                UserName = userName,
                DisplayName = userName,
                Success = true,
                Cookies = cookies.ToArray()
            });
        }

        static string NewSessionId()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(15)).Replace('+', '-').Replace('/', '_');
        }

        string SessionUser(HttpListenerRequest req)
        {
            // The first of these four ids that names a known session wins, whatever ss-opt says.
            // ServiceStack instead takes the session from ss-pid only when ss-opt is perm, and
            // from ss-id otherwise.
            var ids = new[] { req.Headers["X-ss-pid"], req.Headers["X-ss-id"], Cookie(req, "ss-pid"), Cookie(req, "ss-id") };
            lock (sync)
            {
                foreach (var id in ids)
                {
                    string user;
                    if (id != null && sessions.TryGetValue(id, out user))
                        return user;
                }
            }
            return null;
        }

        static string Cookie(HttpListenerRequest req, string name)
        {
            var c = req.Cookies[name];
            return c == null ? null : c.Value;
        }

        // --- /v1/mobileapp/senddata and /v1/mobileapp/sendchart

        int SendData(HttpListenerContext ctx)
        {
            string user, body;
            var status = ReadUpload(ctx, out user, out body);
            if (status != 0)
                return status;
            var data = body.FromJson<SendDataRequest>();
            if (data == null || string.IsNullOrEmpty(data.Uid))
                return SendJson(ctx.Response, 200, new ItemChanged { Success = false, Message = "Sensor Uid is required" });
            Store("senddata", user, body);
            var records = data.Data ?? new List<double[]>();
            var message = records.Count + " records stored for sensor " + data.Uid;
            if (records.Count > 0)
                message += " (" + Stamp(records.Min(r => r[0])) + " to " + Stamp(records.Max(r => r[0])) + ")";
            return SendJson(ctx.Response, 200, new ItemChanged { Success = true, Uid = data.Uid, Message = message });
        }

        int SendChart(HttpListenerContext ctx)
        {
            string user, body;
            var status = ReadUpload(ctx, out user, out body);
            if (status != 0)
                return status;
            var chart = body.FromJson<SendChartRequest>();
            if (chart == null || string.IsNullOrEmpty(chart.Title))
                return SendJson(ctx.Response, 200, new ItemChanged { Success = false, Message = "Chart Title is required" });
            Store("sendchart", user, body);
            int id;
            lock (sync)
            {
                var key = user.ToLowerInvariant() + "\n" + chart.Title;
                if (!chartIds.TryGetValue(key, out id))
                    chartIds[key] = id = chartIds.Count + 1;
            }
            var message = string.Format("Chart '{0}' stored with {1} sensor and {2} static series", chart.Title,
                chart.SensorSeries == null ? 0 : chart.SensorSeries.Count, chart.StaticSeries == null ? 0 : chart.StaticSeries.Count);
            return SendJson(ctx.Response, 200, new ItemChanged { Success = true, Id = id, Message = message });
        }

        int ReadUpload(HttpListenerContext ctx, out string user, out string body)
        {
            body = null;
            user = SessionUser(ctx.Request);
            if (user == null)
                return SendError(ctx.Response, 401, "Unauthorized", "Not Authenticated");
            body = ReadBody(ctx.Request);
            if (!body.TrimStart().StartsWith("{"))
                return SendError(ctx.Response, 400, "SerializationException", "The request body is not a JSON object");
            return 0;
        }

        void Store(string route, string user, string body)
        {
            var safeUser = new string(user.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
            lock (sync)
            {
                string file;
                do
                    file = Path.Combine(StoreFolder, string.Format("{0:D6}-{1}-{2}.json", ++fileCount, route, safeUser));
                while (File.Exists(file));
                File.WriteAllText(file, body);
            }
        }

        static string Stamp(double unixSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds((long)unixSeconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // --- update server: /Updates/Applications/{app}?format=json and /Updates/Applications/{app}/{version}/{file}

        int VersionInfo(HttpListenerResponse res, string app)
        {
            var newest = Versions(app).OrderByDescending(v => v.Number).FirstOrDefault();
            if (newest == null)
                return SendError(res, 404, "NotFound", "No versions of application " + app);
            var file = new FileInfo(newest.Files[0]);
            // PascalCase keys: VersionInfo(string) reads Name, DownloadFile, DownloadSize, VersionNumber
            var json = "{\"Name\":" + app.ToJson() + ",\"Version\":" + newest.Name.ToJson()
                + ",\"VersionNumber\":" + newest.Number.ToString("R", CultureInfo.InvariantCulture)
                + ",\"DownloadFile\":" + file.Name.ToJson() + ",\"DownloadSize\":" + file.Length + "}";
            return Send(res, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        int Download(HttpListenerResponse res, string app, string version, string fileName)
        {
            double number;
            var hasNumber = double.TryParse(version.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            var match = Versions(app).FirstOrDefault(v => v.Name == version || (hasNumber && Math.Abs(v.Number - number) < 1e-9));
            var path = match == null ? null : match.Files.FirstOrDefault(f => Path.GetFileName(f) == fileName);
            if (path == null)
                return SendError(res, 404, "NotFound", "No file " + fileName + " in version " + version + " of " + app);
            return Send(res, 200, "application/octet-stream", File.ReadAllBytes(path));
        }

        List<AppVersion> Versions(string app)
        {
            var result = new List<AppVersion>();
            if (UpdatesFolder == null || app.Length == 0 || app.Contains("..") || app.IndexOfAny(new[] { '/', '\\' }) >= 0)
                return result;
            var dir = Path.Combine(UpdatesFolder, app);
            if (!Directory.Exists(dir))
                return result;
            foreach (var d in Directory.GetDirectories(dir))
            {
                Version v;
                var files = Directory.GetFiles(d).OrderBy(f => f, StringComparer.Ordinal).ToList();
                if (Version.TryParse(Path.GetFileName(d), out v) && files.Count > 0)
                    result.Add(new AppVersion { Name = Path.GetFileName(d), Number = VersionNumber(v), Files = files });
            }
            return result;
        }

        /// <summary>The number VersionInfo.GetAssemblyVersion computes for an assembly of this version.</summary>
        static double VersionNumber(Version v)
        {
            double minor = v.Minor / 100.0;
            double build = Math.Max(v.Build, 0) / 10000.0;
            while (minor > 1) { minor = minor / 10.0; }
            while (build > 0.01) { build = build / 10.0; }
            return v.Major + minor + build;
        }

        // --- HTTP helpers

        static string ReadBody(HttpListenerRequest req)
        {
            if (!req.HasEntityBody)
                return "";
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        static int SendJson(HttpListenerResponse res, int status, object dto)
        {
            string json;
            // ServiceStack services answer JSON in camelCase; WebApiServiceClient reads the key "sessionId"
            using (JsConfig.With(new Config { TextCase = TextCase.CamelCase, ExcludeDefaultValues = false }))
                json = JsonSerializer.SerializeToString(dto, dto.GetType());
            return Send(res, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
        }

        static int SendError(HttpListenerResponse res, int status, string errorCode, string message)
        {
            return SendJson(res, status, new ErrorResponse { ResponseStatus = new ResponseStatus { ErrorCode = errorCode, Message = message } });
        }

        static int Send(HttpListenerResponse res, int status, string contentType, byte[] bytes)
        {
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
            return status;
        }

        class AppVersion
        {
            public string Name;
            public double Number;
            public List<string> Files;
        }

        // --- wire shapes (as ServiceStack's AuthenticateResponse and the clients' DTOs)

        class AuthRequest
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public bool RememberMe { get; set; }
        }

        class AuthResponse
        {
            public string UserId { get; set; }
            public string SessionId { get; set; }
            public string UserName { get; set; }
            public string DisplayName { get; set; }
            public bool Success { get; set; }
            public string[] Cookies { get; set; }
        }

        class SendDataRequest
        {
            public string Uid { get; set; }
            public string Name { get; set; }
            public List<double[]> Data { get; set; }
        }

        class SendChartRequest
        {
            public string Title { get; set; }
            public List<Dictionary<string, string>> SensorSeries { get; set; }
            public List<Dictionary<string, string>> StaticSeries { get; set; }
        }

        class ItemChanged
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int? Id { get; set; }
            public string Uid { get; set; }
        }

        class ErrorResponse
        {
            public ResponseStatus ResponseStatus { get; set; }
        }

        class ResponseStatus
        {
            public string ErrorCode { get; set; }
            public string Message { get; set; }
        }
    }
}
