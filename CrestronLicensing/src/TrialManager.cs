/*
 * Keeps a trial window that begins on first run and survives restarts. The window is stored as
 * JSON holding the start time in Unix seconds plus an HMAC-SHA256 of that value. Initialize loads
 * the stored start, or starts a new trial and saves it. It then computes the time left and arms a
 * one-shot timer whose callback clears IsTrialActive and raises TrialExpired. Until Initialize
 * runs, _trialStart is DateTime.MinValue, so GetRemainingTime returns zero. Stop only disposes the
 * timer and leaves IsTrialActive unchanged.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace CrestronLicensing
{
    /// <summary>
    /// Manages a configurable trial period (default 2 hours) with offline persistence.
    /// Trial state is stored in a local file and survives processor restarts.
    /// </summary>
    internal class TrialManager
    {
        private const string TrialFileName = "trial.dat";

        private readonly LicenseStorage _storage;
        private readonly string _hmacSecret;
        private readonly int _durationHours;
        private readonly Action<string> _log;
        private Timer _timer;
        private DateTime _trialStart;

        public bool IsTrialActive { get; private set; }

        public event Action TrialExpired;

        public TrialManager(LicenseStorage storage, string hmacSecret, int durationHours, Action<string> log)
        {
            _storage = storage;
            _hmacSecret = hmacSecret;
            _durationHours = durationHours;
            _log = log;
        }

        /// <summary>
        /// Initialize the trial. Loads the persisted start time or starts a new trial.
        /// </summary>
        public bool Initialize()
        {
            DateTime start;
            // A missing, unparsable or HMAC-mismatched file all lead to the else branch, which
            // restarts the trial now and overwrites the file.
            if (TryLoadTrial(out start))
            {
                _trialStart = start;
                _log("Trial state loaded. Started: " + _trialStart.ToString("o"));
            }
            else
            {
                _trialStart = DateTime.UtcNow;
                SaveTrial(_trialStart);
                _log("New trial started: " + _trialStart.ToString("o"));
            }

            // For example, with a duration of 2 hours and a start 90 minutes ago, remain is 30
            // minutes and the timer fires in 30 minutes. A duration of zero or less gives an
            // inactive trial at once.
            TimeSpan remain = (_trialStart.AddHours(_durationHours)) - DateTime.UtcNow;
            if (remain > TimeSpan.Zero)
            {
                IsTrialActive = true;
                // An infinite period makes the timer fire once. The reference is kept in _timer so
                // Stop can dispose it.
                _timer = new Timer(OnTrialExpired, null, remain, Timeout.InfiniteTimeSpan);
                _log(string.Format("Trial active. {0:F0} minutes remaining.", remain.TotalMinutes));
                return true;
            }

            IsTrialActive = false;
            _log("Trial period has expired.");
            return false;
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

        public TimeSpan GetRemainingTime()
        {
            TimeSpan remain = (_trialStart.AddHours(_durationHours)) - DateTime.UtcNow;
            return remain > TimeSpan.Zero ? remain : TimeSpan.Zero;
        }

        private void OnTrialExpired(object state)
        {
            // This runs on a thread-pool thread, and TrialExpired handlers run on that same
            // thread.
            IsTrialActive = false;
            _log("Trial period expired.");
            TrialExpired?.Invoke();
        }

        private bool TryLoadTrial(out DateTime startTime)
        {
            startTime = DateTime.MinValue;
            string json = _storage.Load(TrialFileName);
            if (string.IsNullOrEmpty(json)) return false;

            try
            {
                var data = JsonConvert.DeserializeObject<TrialData>(json);
                if (data == null) return false;

                // Verify HMAC to prevent tampering
                string expectedHmac = ComputeHmac(data.StartUnix.ToString());
                // Only the start-seconds string is covered, with the "trial:" prefix added inside
                // ComputeHmac.
                if (!string.Equals(data.Hmac, expectedHmac, StringComparison.OrdinalIgnoreCase))
                {
                    _log("Trial data HMAC mismatch — file may have been tampered with.");
                    return false;
                }

                // FromUnixTimeSeconds yields UTC, which matches the DateTime.UtcNow used in the
                // comparisons.
                startTime = DateTimeOffset.FromUnixTimeSeconds(data.StartUnix).UtcDateTime;
                return true;
            }
            catch (Exception ex)
            {
                _log("Failed to load trial data: " + ex.Message);
                return false;
            }
        }

        private void SaveTrial(DateTime startTime)
        {
            // Sub-second ticks are dropped, so a reloaded start can be up to one second earlier
            // than the value held in memory.
            long unix = new DateTimeOffset(startTime).ToUnixTimeSeconds();
            var data = new TrialData
            {
                StartUnix = unix,
                Hmac = ComputeHmac(unix.ToString())
            };
            _storage.Save(TrialFileName, JsonConvert.SerializeObject(data));
        }

        private string ComputeHmac(string message)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_hmacSecret)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes("trial:" + message));
                // Produces 64 lowercase hex characters with no dashes. The comparison on load
                // ignores case.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private class TrialData
        {
            [JsonProperty("s")]
            public long StartUnix { get; set; }
            [JsonProperty("h")]
            public string Hmac { get; set; }
        }
    }
}
