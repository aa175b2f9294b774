// STAND-IN, not the real services: one small HTTP server, on 127.0.0.1 only, for the servers SolraBex calls and
// that can't be had here. The sign-in service is a plain stand-in with the one account given at start; the
// cloud-drive storage service is a small working replacement (CloudStorage.cs) that keeps nodes and bytes in the
// data folder; the metric and crash collectors keep each POST body as a file; the file hosts serve what lies in
// the data folder. Paths under http://127.0.0.1:<port>/ (standin.settings.json points the settings at them):
//   auth/register, auth/token, auth/deregister  sign-in (PandaConfiguration.RegionMap, RegionMapByCountry)
//   adrive/                                     account service (ADriveConfiguration.InitialEndpoint); getEndpointsExternal
//                                               answers this same address, createAccount keeps <data>/adrive.json
//   drive/v1/..., content/v1/...                cloud-drive storage (CDSConfiguration.CDSExternalBaseUri = drive/v1/)
//   det                                         health metrics and crash reports, kept in <data>/collected/health|crash/
//   fls/... (//... from a base with no path)    business metrics, kept in <data>/collected/business/
//   any other GET or HEAD                       <data>/files/<path>, 404 when absent: remote settings under config/,
//                                               the update installer under downloads/, the kill switch under kill/
// Run: mono StandInServer.exe <port> <dataFolder> [email password name]; tests: StandInServer.Start(folder).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolraBex.StandIn
{
    public sealed partial class StandInServer : IDisposable
    {
        private const int TokenSeconds = 3600;
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };
        private static bool _verbose;

        private readonly object _gate = new object();
        private readonly string _email, _password, _name;
        private readonly List<Device> _devices;
        private HttpListener _listener;

        private StandInServer(string dataFolder, string email, string password, string name)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            _email = email;
            _password = password;
            _name = name;
            _devices = Load<List<Device>>("devices.json") ?? new List<Device>();
            LoadStorage();
        }

        public int Port { get; private set; }
        public Uri BaseUri { get { return new Uri("http://127.0.0.1:" + Port + "/"); } }
        public string DataFolder { get; private set; }

        /// <summary>Starts the stand-in on 127.0.0.1; port 0 picks a free port.</summary>
        public static StandInServer Start(string dataFolder, int port = 0, string email = "user@example.com",
            string password = "secret", string name = "Test User")
        {
            var server = new StandInServer(dataFolder, email, password, name);
            for (int attempt = 1; ; attempt++)
            {
                server.Port = port != 0 ? port : FreePort();
                server._listener = new HttpListener();
                server._listener.Prefixes.Add(server.BaseUri.ToString());
                try
                {
                    server._listener.Start();
                    break;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    // Another process took the free port first: pick another.
                }
            }
            new Thread(server.Loop) { IsBackground = true, Name = "StandInServer" }.Start();
            return server;
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 5)
            {
                Console.Error.WriteLine("usage: StandInServer.exe <port> <dataFolder> [email password name]");
                return 2;
            }
            _verbose = true;
            using (var server = args.Length == 5
                ? Start(args[1], int.Parse(args[0]), args[2], args[3], args[4])
                : Start(args[1], int.Parse(args[0])))
            {
                Console.WriteLine("StandInServer on " + server.BaseUri + " with data in " + server.DataFolder + " (Ctrl-C stops it)");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            Reply reply;
            try
            {
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                reply = Route(request, request.Url.AbsolutePath, body);
            }
            catch (JsonException e)
            {
                reply = Json(400, new { message = "not the JSON expected: " + e.Message });
            }
            catch (Exception e)
            {
                reply = Json(500, new { message = e.GetType().Name + ": " + e.Message });
            }
            if (_verbose)
            {
                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + reply.Status);
            }
            try
            {
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                if (request.HttpMethod != "HEAD")
                {
                    response.ContentLength64 = reply.Body.Length;
                    response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                response.Close();
            }
        }

        private Reply Route(HttpListenerRequest request, string path, byte[] body)
        {
            string method = request.HttpMethod;
            if (path.StartsWith("/auth/"))
                return SignIn(request, path.Substring("/auth/".Length), body);
            if (path == "/adrive/" && method == "POST")
                return AccountService(request, body);
            if (path.StartsWith("/drive/v1/"))
                return Storage(request, path.Substring("/drive/v1/".Length), body, false);
            if (path.StartsWith("/content/v1/"))
                return Storage(request, path.Substring("/content/v1/".Length), body, true);
            if (method == "POST" && path.StartsWith("/det"))
                return Collect(request.Headers["X-Content-Type"] == "CrashReport" ? "crash" : "health", request.QueryString["key"], body);
            if (method == "POST" && (path.StartsWith("/fls/") || path.StartsWith("//")))
                return Collect("business", path, body);
            if (method == "GET" || method == "HEAD")
                return ServeFile(path);
            return Json(404, new { message = "no such path" });
        }

        // ---- Sign-in: one account, devices with a refresh and an access token each ----

        private Reply SignIn(HttpListenerRequest request, string operation, byte[] body)
        {
            if (request.HttpMethod != "POST")
                return Json(405, new { message = "POST only" });
            lock (_gate)
            {
                switch (operation)
                {
                    case "register":
                        return Register(JObject.Parse(Encoding.UTF8.GetString(body)));
                    case "token":
                        return RefreshAccessToken(ParseForm(body));
                    case "deregister":
                        return Deregister(request.Headers["Authorization"]);
                }
            }
            return SignInError(404, "NotFound", "no such operation: " + operation);
        }

        private Reply Register(JObject json)
        {
            var accessToken = (string)json.SelectToken("auth_data.access_token");
            if (accessToken != null)
            {
                // Website cookies for a signed-in device.
                if (FindDevice(accessToken) == null)
                    return SignInError(401, "InvalidToken", "the access token is not valid");
                var cookie = new
                {
                    Name = "session-token",
                    Value = NewId(),
                    Domain = (string)json.SelectToken("cookies.domain"),
                    Path = "/",
                    Secure = true,
                    HttpOnly = true,
                    Expires = DateTime.UtcNow.AddYears(1),
                };
                return Json(200, new { request_id = NewId(), response = new { success = new { tokens = new { website_cookies = new[] { cookie } } } } });
            }

            var email = (string)json.SelectToken("auth_data.email_password.email");
            var password = (string)json.SelectToken("auth_data.email_password.password");
            if (!string.Equals(email, _email, StringComparison.OrdinalIgnoreCase) || password != _password)
                return SignInError(401, "InvalidValue", "the e-mail address or the password is wrong");

            var device = new Device { Refresh = "refresh-" + NewId() };
            NewAccessToken(device);
            _devices.Add(device);
            Save("devices.json", _devices);
            return Json(200, new
            {
                request_id = NewId(),
                response = new
                {
                    success = new
                    {
                        customer_id = CustomerId,
                        tokens = new { bearer = new { access_token = device.Access, refresh_token = device.Refresh, expires_in = TokenSeconds } },
                        extensions = new { customer_info = new { given_name = _name.Split(' ')[0], name = _name, user_id = CustomerId, country_of_residence = "US" } },
                    },
                },
            });
        }

        private Reply RefreshAccessToken(NameValueCollection form)
        {
            var device = _devices.FirstOrDefault(d => d.Refresh == form["source_token"]);
            if (device == null || form["source_token_type"] != "refresh_token" || form["requested_token_type"] != "access_token")
                return SignInError(401, "InvalidToken", "the refresh token is not valid");
            NewAccessToken(device);
            Save("devices.json", _devices);
            return Json(200, new { access_token = device.Access, token_type = "bearer", expires_in = TokenSeconds });
        }

        private Reply Deregister(string authorization)
        {
            const string scheme = "bearer ";
            var device = authorization != null && authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
                ? FindDevice(authorization.Substring(scheme.Length).Trim())
                : null;
            if (device == null)
                return SignInError(401, "InvalidToken", "the access token is not valid");
            _devices.Remove(device);
            Save("devices.json", _devices);
            return Json(200, new { });
        }

        private void NewAccessToken(Device device)
        {
            device.Access = "access-" + NewId();
            device.Expires = DateTime.UtcNow.AddSeconds(TokenSeconds);
        }

        private Device FindDevice(string accessToken)
        {
            return _devices.FirstOrDefault(d => d.Access == accessToken && d.Expires > DateTime.UtcNow);
        }

        private bool IsSignedIn(HttpListenerRequest request)
        {
            return FindDevice(request.Headers["x-amz-access-token"]) != null;
        }

        private string CustomerId
        {
            get
            {
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(_email.ToLowerInvariant()));
                    return "C" + BitConverter.ToString(hash, 0, 6).Replace("-", "");
                }
            }
        }

        private static Reply SignInError(int status, string code, string message)
        {
            return Json(status, new { request = new { error = new { code, message, detail = message } }, requestId = NewId() });
        }

        // ---- Account service: getAccountDetails, getEndpointsExternal, createAccount ----

        /// <summary>The key the endpoint is answered under: ADriveConfiguration.EndpointKey's default.</summary>
        private const string EndpointKey = "adriveServiceDevice2";

        private Reply AccountService(HttpListenerRequest request, byte[] body)
        {
            lock (_gate)
            {
                if (!IsSignedIn(request))
                    return Json(401, new { Error = new { Code = "InvalidToken", Message = "the access token is not valid", Type = "Sender" }, RequestId = NewId() });
                var form = ParseForm(body);
                switch (form["Operation"])
                {
                    case "getAccountDetails":
                        return Json(200, new
                        {
                            GetAccountDetailsResponse = new
                            {
                                GetAccountDetailsResult = new { CustomerId, Status = "ACTIVE" },
                                ResponseMetadata = new { RequestId = NewId() },
                            },
                        });
                    case "getEndpointsExternal":
                        return Json(200, new
                        {
                            GetEndpointsExternalResponse = new
                            {
                                GetEndpointsExternalResult = new Dictionary<string, string>
                                {
                                    { EndpointKey, new Uri(BaseUri, "adrive/").ToString() },
                                    { "customerExists", Load<JObject>("adrive.json") != null ? "YES" : "NO" },
                                },
                                ResponseMetadata = new { RequestId = NewId() },
                            },
                        });
                    case "createAccount":
                        Save("adrive.json", new { CustomerId, termsOfUse = form["termsOfUse"] });
                        return Json(200, new { CreateAccountResponse = new { ResponseMetadata = new { RequestId = NewId() } } });
                }
                return Json(400, new { Error = new { Code = "InvalidOperation", Message = "not served: " + form["Operation"], Type = "Sender" }, RequestId = NewId() });
            }
        }

        // ---- Collectors and file hosts ----

        private Reply Collect(string kind, string name, byte[] body)
        {
            var folder = Path.Combine(DataFolder, "collected", kind);
            Directory.CreateDirectory(folder);
            var safeName = new string((name ?? "upload").Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray()).Trim('_');
            File.WriteAllBytes(Path.Combine(folder, DateTime.UtcNow.Ticks + "-" + safeName), body);
            return Json(200, new { });
        }

        private Reply ServeFile(string path)
        {
            var file = Path.Combine(DataFolder, "files", Uri.UnescapeDataString(path).TrimStart('/'));
            if (!File.Exists(file))
                return Json(404, new { message = "not found" });
            return new Reply(200, File.ReadAllBytes(file), "application/octet-stream");
        }

        // ---- Helpers ----

        private static NameValueCollection ParseForm(byte[] body)
        {
            var form = new NameValueCollection();
            foreach (var pair in Encoding.UTF8.GetString(body).Split('&').Where(p => p.Length > 0))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                Func<string, string> decode = s => Uri.UnescapeDataString(s.Replace('+', ' '));
                form[decode(parts[0])] = parts.Length > 1 ? decode(parts[1]) : "";
            }
            return form;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        private T Load<T>(string file) where T : class
        {
            var path = Path.Combine(DataFolder, file);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSettings) : null;
        }

        private void Save(string file, object value)
        {
            File.WriteAllText(Path.Combine(DataFolder, file), JsonConvert.SerializeObject(value, JsonSettings));
        }

        /// <summary>One JSON object on one line, as the program's parsers read it.</summary>
        private static Reply Json(int status, object value)
        {
            var text = JsonConvert.SerializeObject(value, Formatting.None, JsonSettings) + "\n";
            return new Reply(status, Encoding.UTF8.GetBytes(text), "application/json; charset=utf-8");
        }

        private sealed class Reply
        {
            public Reply(int status, byte[] body, string contentType)
            {
                Status = status;
                Body = body;
                ContentType = contentType;
            }

            public int Status { get; }
            public byte[] Body { get; }
            public string ContentType { get; }
        }

        private sealed class Device
        {
            public string Refresh { get; set; }
            public string Access { get; set; }
            public DateTime Expires { get; set; }
        }
    }
}
