/*
 * Sends one license check to the cloud API and turns the reply into a CloudCheckResult, or into
 * null when there is no usable answer. CheckLicense builds a CheckRequest from the separator-free
 * lowercase MAC, the driver id and version, optional telemetry and the trial state. It serializes
 * the request with Json.NET and posts it as a UTF-8 body under a timeout. A 200 reply is parsed
 * into CloudCheckResult. A missing base URL, any other status, a network failure or any other
 * exception is logged through the supplied delegate and returned as null, so callers must read
 * null as "no answer", not as "not licensed".
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CrestronLicensing
{
    /// <summary>
    /// HTTP client for checking licenses against the cloud API.
    /// </summary>
    internal class CloudLicenseClient
    {
        private readonly string _apiBaseUrl;
        private readonly Action<string> _log;
        private readonly int _timeoutMs;

        /// <summary>
        /// timeoutMs, 15000 ms (15 s) by default, is used both for getting a response and for each
        /// read or write on the streams.
        /// </summary>
        public CloudLicenseClient(string apiBaseUrl, Action<string> log, int timeoutMs = 15000)
        {
            _apiBaseUrl = apiBaseUrl;
            _log = log;
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Check the license for a processor MAC address. Returns the full result.
        /// </summary>
        public CloudCheckResult CheckLicense(string mac, string driverId, string driverVersion,
            TelemetryInfo telemetry = null, bool trialActive = false, double trialRemainingMinutes = 0)
        {
            // With no base URL the method returns before logging or touching the network.
            if (string.IsNullOrEmpty(_apiBaseUrl))
                return null;

            try
            {
                // ORs TLS 1.2 into the process-wide protocol set, so protocols that are already
                // enabled stay on and every request in the process is affected.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string url = _apiBaseUrl.TrimEnd('/') + "/api/license/check";

                // A null mac makes NormalizeMac throw, which the general catch below turns into
                // null.
                var request = new CheckRequest
                {
                    Mac = NormalizeMac(mac),
                    DriverId = driverId,
                    Version = driverVersion
                };

                // Without telemetry, the string fields stay null and the numeric fields stay zero
                // in the JSON that is sent.
                if (telemetry != null)
                {
                    // Null telemetry strings are sent as "" rather than null.
                    request.ProcessorModel = telemetry.ProcessorModel ?? "";
                    request.FirmwareVersion = telemetry.FirmwareVersion ?? "";
                    request.OsVersion = telemetry.OsVersion ?? "";
                    request.UptimeSeconds = telemetry.UptimeSeconds;
                    request.TotalDriversLoaded = telemetry.TotalDriversLoaded;
                    request.ConfiguredEntities = telemetry.ConfiguredEntities;
                    request.ErrorCount = telemetry.ErrorCount;
                    request.Timezone = telemetry.Timezone ?? "";
                    request.InstallDate = telemetry.InstallDate ?? "";
                }

                request.TrialActive = trialActive;
                request.TrialRemainingMinutes = trialRemainingMinutes;

                string postData = JsonConvert.SerializeObject(request);

                var httpReq = (HttpWebRequest)WebRequest.Create(url);
                httpReq.Method = "POST";
                httpReq.ContentType = "application/json";
                httpReq.Accept = "application/json";
                httpReq.Timeout = _timeoutMs;
                httpReq.ReadWriteTimeout = _timeoutMs;
                byte[] data = Encoding.UTF8.GetBytes(postData);
                // ContentLength must be the UTF-8 byte count, not the string length; they differ
                // whenever a value holds non-ASCII characters.
                httpReq.ContentLength = data.Length;

                // The body has to be fully written and the stream closed before GetResponse is
                // called.
                using (var stream = httpReq.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var resp = (HttpWebResponse)httpReq.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = reader.ReadToEnd();
                    // HttpWebRequest raises WebException for error statuses, so this branch only
                    // sees non-error replies other than 200.
                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        _log("License API returned status " + (int)resp.StatusCode);
                        return null;
                    }
                    // Fields absent from the reply keep their defaults: Licensed false, and Token,
                    // Message and OfflineKey null.
                    return JsonConvert.DeserializeObject<CloudCheckResult>(body);
                }
            }
            catch (WebException ex)
            {
                // Timeouts, DNS and connection failures, and HTTP error statuses all arrive here.
                _log("License cloud check failed: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                _log("License cloud check error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Strips colons, dashes, dots and spaces, then lowercases; for example "00:1A-2B.3c 4D5E"
        /// becomes "001a2b3c4d5e".
        /// </summary>
        private static string NormalizeMac(string mac)
        {
            return mac.Replace(":", "").Replace("-", "").Replace(".", "").Replace(" ", "").ToLowerInvariant();
        }

        /// <summary>
        /// The JsonProperty names set the camelCase keys the server receives.
        /// </summary>
        internal class CheckRequest
        {
            [JsonProperty("mac")] public string Mac { get; set; }
            [JsonProperty("driverId")] public string DriverId { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("processorModel")] public string ProcessorModel { get; set; }
            [JsonProperty("firmwareVersion")] public string FirmwareVersion { get; set; }
            [JsonProperty("osVersion")] public string OsVersion { get; set; }
            [JsonProperty("uptimeSeconds")] public long UptimeSeconds { get; set; }
            [JsonProperty("totalDriversLoaded")] public int TotalDriversLoaded { get; set; }
            [JsonProperty("configuredEntities")] public int ConfiguredEntities { get; set; }
            [JsonProperty("errorCount")] public int ErrorCount { get; set; }
            [JsonProperty("timezone")] public string Timezone { get; set; }
            [JsonProperty("trialActive")] public bool TrialActive { get; set; }
            [JsonProperty("trialRemainingMinutes")] public double TrialRemainingMinutes { get; set; }
            [JsonProperty("installDate")] public string InstallDate { get; set; }
        }
    }

    /// <summary>
    /// Result from the cloud license API.
    /// </summary>
    public class CloudCheckResult
    {
        /// <summary>
        /// Json.NET maps the reply's camelCase keys onto these properties.
        /// </summary>
        [JsonProperty("licensed")]
        public bool Licensed { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("offlineKey")]
        public string OfflineKey { get; set; }
    }
}
