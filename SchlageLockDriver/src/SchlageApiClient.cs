using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using SchlageLockDriver.Models;

namespace SchlageLockDriver
{
    /// <summary>
    /// HTTP client for the Schlage cloud's locks and access codes. The base URL comes from the
    /// setting SCHLAGE_API_URL.
    /// </summary>
    internal class SchlageApiClient
    {
        private const int TimeoutMs = 15000;

        private readonly SchlageAuthService _auth;
        private readonly Action<string> _log;

        public SchlageApiClient(SchlageAuthService auth, Action<string> log)
        {
            _auth = auth;
            _log = log ?? (_ => { });
        }

        public List<SchlageDevice> GetLocks()
        {
            return Get<List<SchlageDevice>>("/devices");
        }

        /// <summary>
        /// Asks the lock to lock. False when the cloud refuses, e.g. for a jammed lock.
        /// </summary>
        public bool LockDevice(string deviceId)
        {
            return SetLockState(deviceId, 1);
        }

        /// <summary>
        /// Asks the lock to unlock. False when the cloud refuses, e.g. for a jammed lock.
        /// </summary>
        public bool UnlockDevice(string deviceId)
        {
            return SetLockState(deviceId, 0);
        }

        public bool UpdateDeviceAttributes(string deviceId, SchlageDeviceUpdateRequest request)
        {
            return Change("PUT", "/devices/" + deviceId, request);
        }

        private bool SetLockState(string deviceId, int lockState)
        {
            return UpdateDeviceAttributes(deviceId, new SchlageDeviceUpdateRequest
            {
                Attributes = new SchlageDeviceUpdateAttributes { LockState = lockState }
            });
        }

        public bool SetDeviceName(string deviceId, string name)
        {
            return UpdateDeviceAttributes(deviceId, new SchlageDeviceUpdateRequest { Name = name });
        }

        public List<SchlageAccessCode> GetAccessCodes(string deviceId)
        {
            return Get<List<SchlageAccessCode>>("/devices/" + deviceId + "/accesscodes");
        }

        /// <summary>
        /// Stores a new access code. False when the cloud refuses it, e.g. for a PIN that is not
        /// 4 to 8 digits.
        /// </summary>
        public bool CreateAccessCode(string deviceId, SchlageAccessCodeRequest request)
        {
            return Change("POST", "/devices/" + deviceId + "/accesscodes", request);
        }

        /// <summary>
        /// Replaces an access code's PIN, name, enabled flag and schedule. False when the lock does
        /// not hold it or refuses the change, as for a create.
        /// </summary>
        public bool UpdateAccessCode(string deviceId, string accessCodeId, SchlageAccessCodeRequest request)
        {
            return Change("PUT", "/devices/" + deviceId + "/accesscodes/" + accessCodeId, request);
        }

        /// <summary>
        /// Deletes an access code. False when the lock does not hold it.
        /// </summary>
        public bool DeleteAccessCode(string deviceId, string accessCodeId)
        {
            return Change("DELETE", "/devices/" + deviceId + "/accesscodes/" + accessCodeId, null);
        }

        private T Get<T>(string path)
        {
            string body;
            HttpStatusCode status = Send("GET", path, _auth.EnsureAuthenticated(), null, out body);
            if (status != HttpStatusCode.OK)
                throw new InvalidOperationException("GET " + path + " returned status " + (int)status + ".");
            return JsonConvert.DeserializeObject<T>(body);
        }

        /// <summary>
        /// Sends a change. A status outside 2xx is logged and returns false.
        /// </summary>
        private bool Change(string method, string path, object request)
        {
            string body;
            HttpStatusCode status = Send(method, path, _auth.EnsureAuthenticated(), request, out body);
            if ((int)status >= 200 && (int)status < 300)
                return true;
            _log("Schlage: " + method + " " + path + " refused with status " + (int)status + " " + body);
            return false;
        }

        /// <summary>
        /// Sends one request, with a JSON body when one is given, and returns the answer's status
        /// and body, whatever the status. Throws when the cloud cannot be reached.
        /// </summary>
        internal static HttpStatusCode Send(string method, string path, string accessToken, object request, out string responseBody)
        {
            string baseUrl = Environment.GetEnvironmentVariable("SCHLAGE_API_URL");
            if (string.IsNullOrEmpty(baseUrl))
                throw new InvalidOperationException("The setting SCHLAGE_API_URL (the Schlage cloud's base URL) is not set.");

            var httpReq = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + path);
            httpReq.Method = method;
            httpReq.Accept = "application/json";
            httpReq.Timeout = TimeoutMs;
            httpReq.ReadWriteTimeout = TimeoutMs;
            if (accessToken != null)
                httpReq.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            if (request != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
                httpReq.ContentType = "application/json";
                httpReq.ContentLength = data.Length;
                using (var stream = httpReq.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)httpReq.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                resp = (HttpWebResponse)ex.Response;
            }
            using (resp)
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                responseBody = reader.ReadToEnd();
                return resp.StatusCode;
            }
        }
    }
}
