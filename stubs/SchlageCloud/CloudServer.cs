// Stand-in for the Schlage cloud and its sign-in: not the real service. On loopback, it serves
// the calls in shared/schlage-cloud-api.md and one more, PUT
// /devices/{deviceId}/accesscodes/{accesscodeId} (200 the changed code; 400 and 404 as for a new
// one), with one account and its locks held in memory, seeded from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SchlageCloud
{
    public sealed class CloudServer : IDisposable
    {
        private const int TokenLifetimeSeconds = 3600;

        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _account;
        private readonly List<JObject> _devices;
        private readonly Dictionary<string, JArray> _accessCodes = new Dictionary<string, JArray>();
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>();

        /// <param name="seedJson">{"account": {username, password, userId}, "devices": [device with its "accessCodes"]}</param>
        public CloudServer(string seedJson)
        {
            JObject seed = JObject.Parse(seedJson);
            _account = (JObject)seed["account"];
            _devices = seed["devices"].Cast<JObject>().ToList();
            foreach (JObject device in _devices)
            {
                _accessCodes[device.Value<string>("deviceId")] = (JArray)device["accessCodes"] ?? new JArray();
                device.Remove("accessCodes");
            }
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                HttpListenerRequest request = context.Request;
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                int status;
                JToken answer;
                try
                {
                    lock (_sync)
                    {
                        (status, answer) = Route(request.HttpMethod, request.Url.AbsolutePath, request.Headers["Authorization"], body);
                    }
                }
                catch (JsonException e)
                {
                    (status, answer) = (400, Message("Malformed JSON: " + e.Message));
                }
                Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " " + body + " -> " + status);

                context.Response.StatusCode = status;
                if (answer != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                context.Response.Close();
            }
        }

        private (int, JToken) Route(string method, string path, string authorization, string body)
        {
            if (method == "POST" && path == "/auth/login")
                return Login(JObject.Parse(body));

            DateTime expiry;
            string token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!_tokens.TryGetValue(token, out expiry) || expiry < DateTime.UtcNow)
                return (401, Message("Missing, unknown or expired access token."));

            string[] parts = path.Trim('/').Split('/');
            if (parts[0] != "devices")
                return (404, Message("Not found."));
            if (parts.Length == 1 && method == "GET")
                return (200, new JArray(_devices.Select(d => d.DeepClone())));

            JObject device = _devices.FirstOrDefault(d => d.Value<string>("deviceId") == parts[1]);
            if (device == null)
                return (404, Message("Unknown device " + parts[1] + "."));
            if (parts.Length == 2 && method == "PUT")
                return Update(device, JObject.Parse(body));

            if (parts.Length < 3 || parts[2] != "accesscodes")
                return (404, Message("Not found."));
            JArray codes = _accessCodes[parts[1]];
            if (parts.Length == 3 && method == "GET")
                return (200, codes.DeepClone());
            if (parts.Length == 3 && method == "POST")
                return StoreAccessCode(codes, null, JObject.Parse(body));
            if (parts.Length != 4 || (method != "DELETE" && method != "PUT"))
                return (404, Message("Not found."));
            JToken code = codes.FirstOrDefault(c => c.Value<string>("accesscodeId") == parts[3]);
            if (code == null)
                return (404, Message("Unknown access code " + parts[3] + "."));
            if (method == "PUT")
                return StoreAccessCode(codes, code, JObject.Parse(body));
            code.Remove();
            return (204, null);
        }

        private (int, JToken) Login(JObject body)
        {
            if (body.Value<string>("username") != _account.Value<string>("username")
                || body.Value<string>("password") != _account.Value<string>("password"))
                return (401, Message("Wrong username or password."));

            string token = Guid.NewGuid().ToString("N");
            _tokens[token] = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds);
            return (200, new JObject
            {
                ["accessToken"] = token,
                ["userId"] = _account["userId"],
                ["expiresIn"] = TokenLifetimeSeconds
            });
        }

        /// <summary>
        /// Renames the lock or changes its lock state, auto-lock time or beeper. A jammed lock
        /// refuses to lock or unlock. A lock state change records the body's own
        /// attributes.lockStateMetadata.actionType, else "remotely".
        /// </summary>
        private (int, JToken) Update(JObject device, JObject body)
        {
            var attributes = (JObject)device["attributes"];
            var asked = body["attributes"] as JObject ?? new JObject();
            int? lockState = asked.Value<int?>("lockState");
            if ((lockState == 0 || lockState == 1) && attributes.Value<int>("lockState") == 2)
                return (409, Message("The lock is jammed."));

            if (body["name"] != null)
                device["name"] = body["name"];
            if (lockState != null)
            {
                attributes["lockState"] = lockState;
                attributes["lockStateMetadata"] = new JObject
                {
                    ["actionType"] = asked.SelectToken("lockStateMetadata.actionType") ?? "remotely"
                };
            }
            foreach (string key in new[] { "autoLockTime", "beeperEnabled" })
            {
                if (asked[key] != null)
                    attributes[key] = asked[key];
            }
            return (200, device.DeepClone());
        }

        /// <summary>
        /// Adds a new code under a new id (201), or replaces an existing one's PIN, name, enabled
        /// flag and schedule, keeping its id (200).
        /// </summary>
        private static (int, JToken) StoreAccessCode(JArray codes, JToken existing, JObject body)
        {
            if (!Regex.IsMatch(body.Value<string>("accessCode") ?? "", "^[0-9]{4,8}$"))
                return (400, Message("The access code must be 4 to 8 digits."));

            body["accesscodeId"] = existing?["accesscodeId"] ?? Guid.NewGuid().ToString();
            if (existing == null)
                codes.Add(body);
            else
                existing.Replace(body);
            return (existing == null ? 201 : 200, body.DeepClone());
        }

        private static JObject Message(string text)
        {
            return new JObject { ["message"] = text };
        }
    }
}
