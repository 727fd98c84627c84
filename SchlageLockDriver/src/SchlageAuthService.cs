using System;
using System.Net;
using Newtonsoft.Json;

namespace SchlageLockDriver
{
    /// <summary>
    /// Signs in to the Schlage cloud and keeps the session's access token until it expires or is
    /// invalidated.
    /// </summary>
    internal class SchlageAuthService
    {
        private readonly object _sync = new object();
        private string _username;
        private string _password;
        private string _accessToken;
        private DateTime _expiresAtUtc;

        public string UserId { get; private set; }

        public bool IsAuthenticated
        {
            get { lock (_sync) { return _accessToken != null && DateTime.UtcNow < _expiresAtUtc; } }
        }

        /// <summary>
        /// Signs in. Throws when the cloud refuses the username or password, or cannot be reached.
        /// </summary>
        public void Authenticate(string username, string password)
        {
            string body;
            HttpStatusCode status = SchlageApiClient.Send("POST", "/auth/login", null, new { username, password }, out body);
            if (status == HttpStatusCode.Unauthorized)
                throw new InvalidOperationException("The Schlage cloud refused the username or password.");
            if (status != HttpStatusCode.OK)
                throw new InvalidOperationException("The Schlage cloud answered the sign-in with status " + (int)status + ".");

            var login = JsonConvert.DeserializeObject<LoginResponse>(body);
            lock (_sync)
            {
                _username = username;
                _password = password;
                _accessToken = login.AccessToken;
                _expiresAtUtc = DateTime.UtcNow.AddSeconds(login.ExpiresIn);
                UserId = login.UserId;
            }
        }

        /// <summary>
        /// Returns a live access token, signing in again with the last credentials when the
        /// session is gone or expired.
        /// </summary>
        public string EnsureAuthenticated()
        {
            string username, password;
            lock (_sync)
            {
                if (_accessToken != null && DateTime.UtcNow < _expiresAtUtc)
                    return _accessToken;
                username = _username;
                password = _password;
            }
            if (username == null)
                throw new InvalidOperationException("Not signed in to the Schlage cloud.");
            Authenticate(username, password);
            lock (_sync) { return _accessToken; }
        }

        /// <summary>
        /// Drops the session's access token.
        /// </summary>
        public void InvalidateSession()
        {
            lock (_sync) { _accessToken = null; }
        }

        private class LoginResponse
        {
            [JsonProperty("accessToken")] public string AccessToken { get; set; }
            [JsonProperty("userId")] public string UserId { get; set; }
            [JsonProperty("expiresIn")] public long ExpiresIn { get; set; }
        }
    }
}
