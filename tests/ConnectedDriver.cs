using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SchlageCloud;

namespace Tests
{
    /// <summary>
    /// The Schlage cloud stand-in on a free loopback port, and one driver connected to it and
    /// polling every second, shared by a test class so the 5-second connect delay is paid once.
    /// </summary>
    public sealed class ConnectedDriver : IDisposable
    {
        public const string Username = "owner@example.com";
        public const string Password = "front-door-2026";

        private static readonly HttpClient Http = new HttpClient();
        private readonly CloudServer _cloud;
        private readonly string _cloudUrl;
        private string _token;

        public ConnectedDriver()
        {
            int port = LoopbackListener.FreePort();
            _cloudUrl = "http://127.0.0.1:" + port;
            _cloud = new CloudServer(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            _cloud.Start(port);
            Environment.SetEnvironmentVariable("SCHLAGE_API_URL", _cloudUrl);
            Host = new DriverHost();
            Connect(Host);
        }

        public DriverHost Host { get; }

        /// <summary>Applies the seed account in the wizard and waits until the driver is ready.</summary>
        public static void Connect(DriverHost host)
        {
            host.Wizard.ApplyAll(DriverHost.Values(("Username", Username), ("Password", Password), ("PollingInterval", 1)));
            DriverHost.WaitFor(() => host.Get("$root", "readyIndicator:isReady") == "true");
        }

        /// <summary>A plain HTTP call to the cloud stand-in, signed in as the seed's account.</summary>
        public JToken Call(HttpMethod method, string path, object body = null)
        {
            _token ??= (string)Send(HttpMethod.Post, "/auth/login", new { username = Username, password = Password })["accessToken"];
            return Send(method, path, body);
        }

        public JObject Device(string deviceId)
        {
            return (JObject)Call(HttpMethod.Get, "/devices").Single(d => (string)d["deviceId"] == deviceId);
        }

        private JToken Send(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, _cloudUrl + path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (_token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            string text = Http.Send(request).Content.ReadAsStringAsync().Result;
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        public void Dispose()
        {
            Host.Dispose();
            _cloud.Dispose();
        }
    }
}
