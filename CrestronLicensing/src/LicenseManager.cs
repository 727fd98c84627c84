using System;
using System.Threading;

namespace CrestronLicensing
{
    /// <summary>
    /// Configuration for a Crestron driver license check.
    /// Pass an instance to the LicenseManager constructor.
    /// </summary>
    public class LicenseConfig
    {
        /// <summary>
        /// Your driver's identifier (e.g. "renvenia-cbus"). Must match what
        /// the server expects for this driver.
        /// </summary>
        public string DriverId { get; set; }

        /// <summary>
        /// Your driver's version string (e.g. "1.0.0").
        /// </summary>
        public string DriverVersion { get; set; }

        /// <summary>
        /// The MAC address of the host processor. Separators (colons, dashes,
        /// dots, spaces) are ignored when comparing.
        /// </summary>
        public string ProcessorMac { get; set; }

        /// <summary>
        /// Base URL of the licensing API, e.g. "https://licensing.renvenia.com".
        /// No trailing slash.
        /// </summary>
        public string ApiBaseUrl { get; set; }

        /// <summary>
        /// RSA public key in .NET XML format.
        /// This is embedded in your driver and used to verify cloud-issued tokens offline.
        /// </summary>
        public string RsaPublicKeyXml { get; set; }

        /// <summary>
        /// HMAC secret for offline key validation. Shared with your admin portal.
        /// </summary>
        public string OfflineKeySecret { get; set; }

        /// <summary>
        /// Directory for persisting license data.
        /// On Crestron: a path like "./license" works fine.
        /// </summary>
        public string StoragePath { get; set; }

        /// <summary>
        /// Logging function.
        /// </summary>
        public Action<string> Logger { get; set; }

        /// <summary>
        /// Optional provider that returns current telemetry values at each cloud check-in.
        /// If not set, telemetry fields are not included in the check-in.
        /// </summary>
        public Func<TelemetryInfo> TelemetryProvider { get; set; }

        /// <summary>
        /// Trial duration in hours. Default = 2.
        /// </summary>
        public int TrialDurationHours { get; set; } = 2;

        /// <summary>
        /// Cloud re-check interval in hours. Default = 24 (once daily).
        /// </summary>
        public int CloudCheckIntervalHours { get; set; } = 24;
    }

    /// <summary>
    /// Telemetry data collected at each cloud license check-in.
    /// </summary>
    public class TelemetryInfo
    {
        public string ProcessorModel { get; set; }
        public string FirmwareVersion { get; set; }
        public string OsVersion { get; set; }
        public long UptimeSeconds { get; set; }
        public int TotalDriversLoaded { get; set; }
        public int ConfiguredEntities { get; set; }
        public int ErrorCount { get; set; }
        public string Timezone { get; set; }
        public string InstallDate { get; set; }
    }

    /// <summary>
    /// Central license manager. Handles:
    /// 1. Trial period (configurable hours)
    /// 2. Offline key validation (HMAC-based, for air-gapped sites)
    /// 3. Cloud license check with long-lived RSA-signed tokens
    /// 4. Cached token + periodic cloud re-check
    /// 5. Automatic revocation handling
    /// </summary>
    public class LicenseManager : IDisposable
    {
        /// <summary>
        /// File names under StoragePath. Both files are deleted on revocation or on failed
        /// validation, so their names must stay distinct from the trial file.
        /// </summary>
        private const string TokenFileName = "license.tok";
        private const string OfflineKeyFileName = "offline.key";

        private readonly LicenseConfig _config;
        private readonly LicenseStorage _storage;
        private readonly TokenValidator _tokenValidator;
        private readonly OfflineKeyValidator _offlineValidator;
        private readonly CloudLicenseClient _cloudClient;
        private readonly TrialManager _trialManager;
        private readonly Action<string> _log;
        /// <summary>
        /// Guards SetState only. The timers call PerformCloudCheck from thread-pool threads, so
        /// state can change from several threads.
        /// </summary>
        private readonly object _stateLock = new object();

        private Timer _cloudCheckTimer;
        private bool _disposed;

        public LicenseState State { get; private set; } = LicenseState.Unknown;
        public bool IsLicensed { get; private set; }
        public string StatusMessage { get; private set; } = "Not initialized";
        public string ProcessorMac { get { return _config.ProcessorMac; } }

        /// <summary>
        /// Remaining trial time (zero if not in trial or trial expired).
        /// </summary>
        public TimeSpan GetTrialRemainingTime()
        {
            // Reports zero in every state except Trial, even if the trial timer is still running
            // underneath.
            if (_trialManager == null || State != LicenseState.Trial)
                return TimeSpan.Zero;
            return _trialManager.GetRemainingTime();
        }

        /// <summary>
        /// Raised when license state changes (licensed, trial, expired, revoked).
        /// </summary>
        public event EventHandler<LicenseChangedEventArgs> LicenseChanged;

        public LicenseManager(LicenseConfig config)
        {
            // Only DriverId, ProcessorMac and StoragePath are required. A missing offline secret
            // or API URL disables that path instead of failing.
            _config = config ?? throw new ArgumentNullException("config");
            if (string.IsNullOrEmpty(config.DriverId))
                throw new ArgumentException("DriverId is required.");
            if (string.IsNullOrEmpty(config.ProcessorMac))
                throw new ArgumentException("ProcessorMac is required.");
            if (string.IsNullOrEmpty(config.StoragePath))
                throw new ArgumentException("StoragePath is required.");

            // A no-op logger lets every component call _log without null checks.
            _log = config.Logger ?? (msg => { });
            _storage = new LicenseStorage(config.StoragePath);
            _tokenValidator = new TokenValidator(config.RsaPublicKeyXml);
            _offlineValidator = (!string.IsNullOrEmpty(config.OfflineKeySecret))
                ? new OfflineKeyValidator(config.OfflineKeySecret)
                : null;
            _cloudClient = (!string.IsNullOrEmpty(config.ApiBaseUrl))
                ? new CloudLicenseClient(config.ApiBaseUrl, _log)
                : null;
            // The trial file HMAC is keyed by the offline secret, or by DriverId when no secret is
            // set. Changing that key makes a stored trial file fail verification, and TrialManager
            // then starts a fresh trial.
            _trialManager = new TrialManager(_storage, config.OfflineKeySecret ?? config.DriverId, config.TrialDurationHours, _log);
        }

        /// <summary>
        /// Initialize the license system. Call once from ProcessorLogic constructor.
        /// Loads cached token, offline key, or starts trial.
        /// </summary>
        public void Initialize()
        {
            _storage.EnsureDirectory();
            _log("CrestronLicensing v1.0 initializing for " + _config.DriverId);
            _log("Processor MAC: " + _config.ProcessorMac);

            // 1. Check for a valid cached cloud token
            if (TryLoadToken())
            {
                // Order matters: a cached token wins over an offline key. Either one skips step 3,
                // so no trial file is touched and no trial timer is started.
                SetState(LicenseState.Licensed, true, "Licensed (cached token)");
                // Still schedule cloud re-check after 30 seconds
                ScheduleCloudCheck(TimeSpan.FromSeconds(30));
                // The periodic timer uses CloudCheckIntervalHours for both the first tick and the
                // period. With the default of 24, the first periodic check comes a day after
                // start.
                StartCloudCheckTimer();
                return;
            }

            // 2. Check for a valid offline key
            if (TryLoadOfflineKey())
            {
                SetState(LicenseState.Licensed, true, "Licensed (offline key)");
                // Offline key — no immediate cloud re-check, only the periodic one
                StartCloudCheckTimer();
                return;
            }

            // 3. Start trial
            _trialManager.TrialExpired += OnTrialExpired;
            // The expiry handler is attached before Initialize starts the trial timer, so a trial
            // with moments left cannot expire unobserved.
            bool trialOk = _trialManager.Initialize();
            if (trialOk)
            {
                TimeSpan remain = _trialManager.GetRemainingTime();
                SetState(LicenseState.Trial, true, "Trial active — " + remain.TotalMinutes.ToString("F0") + " minutes remaining");
            }
            else
            {
                // Expired still falls through to the early cloud check below, so a license bought
                // after the trial ended is picked up within about a second.
                SetState(LicenseState.Expired, false, "Trial expired — contacting license server...");
            }

            // Schedule an early cloud check (sooner when the trial has already expired)
            ScheduleCloudCheck(trialOk ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(1));
            // This one-shot only adds to the periodic timer. While Expired, PerformCloudCheck also
            // queues hourly retries itself.
            StartCloudCheckTimer();
        }

        /// <summary>
        /// Called by ProcessorLogic when an offline key is configured (via property or action).
        /// </summary>
        public void ApplyOfflineKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                _log("Empty offline key provided.");
                return;
            }
            if (_offlineValidator == null)
            {
                _log("Offline key validation not configured.");
                return;
            }
            // The key must match this processor's MAC and DriverId.
            if (_offlineValidator.Validate(key, _config.ProcessorMac, _config.DriverId))
            {
                _log("Offline key accepted.");
                _storage.Save(OfflineKeyFileName, key.Trim());
                // Stopping the trial timer keeps the expiry callback from firing after the switch
                // to Licensed.
                _trialManager.Stop();
                SetState(LicenseState.Licensed, true, "Licensed (offline key)");
            }
            else
            {
                _log("Invalid offline key entered for MAC " + _config.ProcessorMac);
                // A rejected key leaves State and IsLicensed unchanged and only replaces the
                // message.
                SetState(State, IsLicensed, "Invalid offline key. Verify the key matches this processor's MAC address.");
            }
        }

        /// <summary>
        /// Clear the offline key and re-run the full evaluation ladder.
        /// </summary>
        public void ClearOfflineKey()
        {
            // Does nothing when offline keys are not configured or none is stored, so no state
            // change or event occurs.
            if (_offlineValidator == null) return;
            string existing = _storage.Load(OfflineKeyFileName);
            if (string.IsNullOrEmpty(existing)) return;

            _storage.Delete(OfflineKeyFileName);
            _log("Offline key cleared by integrator.");

            // Re-runs Initialize's order: token, then trial, else Expired. No new trial is started
            // here. If Initialize found a license, the trial was never initialized, IsTrialActive
            // is false, and this falls to Expired.
            if (TryLoadToken())
            {
                SetState(LicenseState.Licensed, true, "Licensed (cached token)");
            }
            else if (_trialManager != null && _trialManager.IsTrialActive)
            {
                TimeSpan remain = _trialManager.GetRemainingTime();
                SetState(LicenseState.Trial, true,
                    "Trial active — " + remain.TotalMinutes.ToString("F0") + " minutes remaining");
            }
            else
            {
                SetState(LicenseState.Expired, false,
                    "License not found. Please purchase a license at renvenia.com.");
            }
        }

        /// <summary>
        /// Trigger a cloud check immediately (e.g. from a Crestron Action/button).
        /// </summary>
        public void CheckNow()
        {
            // Runs synchronously on the caller's thread and can block for the client's request
            // timeout, 15 seconds by default.
            PerformCloudCheck();
        }

        // ==================== Internal ====================

        private bool TryLoadToken()
        {
            string token = _storage.Load(TokenFileName);
            if (string.IsNullOrEmpty(token)) return false;

            // A token failing the signature, MAC or driver check is deleted. An empty public key
            // fails every token, so it also deletes any cached one.
            var payload = _tokenValidator.Validate(token, _config.ProcessorMac, _config.DriverId);
            if (payload != null)
            {
                _log("Valid license token found for driver " + payload.DriverId);
                return true;
            }

            _log("Persisted token failed validation — removing.");
            _storage.Delete(TokenFileName);
            return false;
        }

        private bool TryLoadOfflineKey()
        {
            // Without a configured secret, a stored key file is ignored and left on disk.
            if (_offlineValidator == null) return false;

            string key = _storage.Load(OfflineKeyFileName);
            if (string.IsNullOrEmpty(key)) return false;

            if (_offlineValidator.Validate(key, _config.ProcessorMac, _config.DriverId))
            {
                _log("Valid offline key found.");
                return true;
            }

            _log("Persisted offline key failed validation — removing.");
            _storage.Delete(OfflineKeyFileName);
            return false;
        }

        /// <summary>
        /// Runs on the trial timer's thread-pool thread. The cloud check comes first so a license
        /// found now goes straight to Licensed without passing through Expired.
        /// </summary>
        private void OnTrialExpired()
        {
            _log("Trial expired callback.");
            PerformCloudCheck(); // Last chance to get a cloud license
            // If the check got no result, the state is still Trial, so it is forced to Expired
            // here.
            if (State != LicenseState.Licensed)
            {
                SetState(LicenseState.Expired, false, "Trial expired. Purchase a license at renvenia.com.");
            }
        }

        private void PerformCloudCheck()
        {
            // A null result (offline, HTTP error, empty body) keeps the current state, so a device
            // that loses connectivity stays Licensed.
            if (_cloudClient == null) return;
            _log("Performing cloud license check...");

            try
            {
                TelemetryInfo telemetry = null;
                if (_config.TelemetryProvider != null)
                {
                    // A throwing telemetry provider only drops telemetry for this check; the
                    // license request still goes out.
                    try { telemetry = _config.TelemetryProvider(); }
                    catch (Exception tEx) { _log("Telemetry provider error: " + tEx.Message); }
                }

                bool trialActive = _trialManager != null && _trialManager.IsTrialActive;
                // Clamped to zero by GetRemainingTime, including after expiry and when the trial
                // never started.
                double trialMinutes = (_trialManager != null)
                    ? _trialManager.GetRemainingTime().TotalMinutes
                    : 0;

                var result = _cloudClient.CheckLicense(
                    _config.ProcessorMac,
                    _config.DriverId,
                    _config.DriverVersion,
                    telemetry,
                    trialActive,
                    trialMinutes);

                if (result == null)
                {
                    _log("Cloud check returned no result (offline or error).");
                    return; // Keep current state
                }

                // Licensed with no token falls to the not-licensed branch below.
                if (result.Licensed && !string.IsNullOrEmpty(result.Token))
                {
                    // Verify the token locally as an extra safety check
                    var payload = _tokenValidator.Validate(result.Token, _config.ProcessorMac, _config.DriverId);
                    // Licensed is set only after the token verifies against the embedded key and
                    // matches this MAC and DriverId. A server answer alone never grants it.
                    if (payload != null)
                    {
                        _log("Cloud: license confirmed. Caching token.");
                        _storage.Save(TokenFileName, result.Token);
                        _trialManager.Stop();
                        string msg = !string.IsNullOrEmpty(result.Message) ? result.Message : "Licensed";
                        SetState(LicenseState.Licensed, true, msg);
                    }
                    else
                    {
                        // The server says we're licensed but our embedded public key can't verify the
                        // token signature. This means the driver was built with a different RSA key
                        // than the one on the server (wrong key pasted, or an old driver binary).
                        _log(
                            "Cloud: server reports license valid but local RSA token verification failed. " +
                            "The driver's embedded public key may not match the server's private key. " +
                            "Contact support@renvenia.com or rebuild the driver package.");
                        // Do not revoke — keep current state so the driver continues to work.
                        SetState(State, IsLicensed,
                            "Server: licensed. Driver key verify failed — contact support@renvenia.com.");
                    }
                }
                else
                {
                    // A null message becomes empty so the search below cannot throw. A
                    // not-licensed answer while in Trial or Unknown changes nothing.
                    string msg = result.Message ?? "";
                    _log("Cloud: not licensed. " + msg);

                    // Check for revocation
                    if (msg.IndexOf("revoked", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Revocation is recognized only by "revoked" appearing anywhere in the
                        // message, in any case. Both stored licenses are deleted so a restart
                        // cannot reload them.
                        _log("License revoked by server. Blocking driver operations.");
                        _storage.Delete(TokenFileName);
                        _storage.Delete(OfflineKeyFileName);
                        SetState(LicenseState.Revoked, false, "License revoked. Contact support@renvenia.com.");
                    }
                    else if (State == LicenseState.Revoked)
                    {
                        // Previously revoked but the server no longer reports revocation.
                        // Recover to trial if it is still active, otherwise expired.
                        _log("Revocation lifted. Recovering to trial or expired state.");
                        _storage.Delete(TokenFileName);
                        if (_trialManager != null && _trialManager.IsTrialActive)
                        {
                            TimeSpan remain = _trialManager.GetRemainingTime();
                            SetState(LicenseState.Trial, true,
                                "Trial active — " + remain.TotalMinutes.ToString("F0") + " minutes remaining");
                        }
                        else
                        {
                            SetState(LicenseState.Expired, false,
                                "License not found. Please purchase a license at renvenia.com.");
                        }
                    }
                    else if (State == LicenseState.Licensed)
                    {
                        // Server returned "not licensed" for a previously licensed state.
                        // Distinguish between an offline key and a cloud-issued token;
                        // either way the stored license is cleared and the state falls back.
                        string offlineKeyOnDisk = _storage.Load(OfflineKeyFileName);
                        string tokenOnDisk = _storage.Load(TokenFileName);

                        // An offline key with no token on disk means the key is the active
                        // license. If both files exist the token branch runs, matching
                        // Initialize's preference for the token.
                        if (!string.IsNullOrEmpty(offlineKeyOnDisk) && string.IsNullOrEmpty(tokenOnDisk))
                        {
                            // The active license was an offline key that the server does not
                            // confirm — clear it and drop to trial/expired.
                            _log("Cloud returned 'not licensed' while driver is Licensed via offline key — clearing offline key.");
                            _storage.Delete(OfflineKeyFileName);
                            if (_trialManager != null && _trialManager.IsTrialActive)
                            {
                                TimeSpan remain = _trialManager.GetRemainingTime();
                                SetState(LicenseState.Trial, true,
                                    "Trial active — " + remain.TotalMinutes.ToString("F0") + " minutes remaining");
                            }
                            else
                            {
                                SetState(LicenseState.Expired, false,
                                    "License not found. Please purchase a license at renvenia.com.");
                            }
                        }
                        else
                        {
                            // Active license was a cloud-issued token. Server says it's no longer
                            // valid — wipe the token and drop to trial/expired so that if the
                            // integrator later sets an offline key the system is not stuck in
                            // Licensed mode.
                            _log("Cloud returned 'not licensed' for cloud-token license — clearing cached token.");
                            // Only the token is removed. Any stored offline key stays on disk but
                            // is not reloaded here, so the state still drops to Trial or Expired.
                            _storage.Delete(TokenFileName);
                            if (_trialManager != null && _trialManager.IsTrialActive)
                            {
                                TimeSpan remain = _trialManager.GetRemainingTime();
                                SetState(LicenseState.Trial, true,
                                    "Trial active — " + remain.TotalMinutes.ToString("F0") + " minutes remaining");
                            }
                            else
                            {
                                SetState(LicenseState.Expired, false,
                                    "License not found. Please purchase a license at renvenia.com.");
                            }
                        }
                    }
                    else if (State == LicenseState.Expired)
                    {
                        // Already expired — keep state, keep retrying in background.
                        SetState(LicenseState.Expired, false,
                            "Trial expired. Purchase a license at renvenia.com.");
                    }
                }

                // Keep retrying every hour while expired, until a valid token arrives.
                if (State == LicenseState.Expired)
                {
                    // Each check that ends in Expired queues one more one-shot an hour later, so
                    // retries continue hourly alongside the periodic timer.
                    ScheduleCloudCheck(TimeSpan.FromHours(1));
                }
            }
            catch (Exception ex)
            {
                _log("Cloud check exception: " + ex.Message);
                // Don't change state on error — keep current status
            }
        }

        private void StartCloudCheckTimer()
        {
            // Without a cloud client no timer exists, so neither periodic nor one-shot checks ever
            // run.
            if (_cloudClient == null) return;
            TimeSpan interval = TimeSpan.FromHours(_config.CloudCheckIntervalHours);
            _cloudCheckTimer = new Timer(_ => PerformCloudCheck(), null, interval, interval);
        }

        private void ScheduleCloudCheck(TimeSpan delay)
        {
            if (_cloudClient == null) return;
            // One-shot check after delay, then the periodic timer takes over
            new Timer(_ => PerformCloudCheck(), null, delay, Timeout.InfiniteTimeSpan);
        }

        private void SetState(LicenseState state, bool isLicensed, string message)
        {
            lock (_stateLock)
            {
                // The event fires only on an actual change, and a message-only change counts.
                // Handlers run inside the lock on whichever thread changed state, so they should
                // not wait on work that itself sets state.
                bool changed = State != state || IsLicensed != isLicensed || StatusMessage != message;
                State = state;
                IsLicensed = isLicensed;
                StatusMessage = message;

                if (changed)
                {
                    _log(string.Format("License state → {0} (licensed={1}): {2}", state, isLicensed, message));
                    try
                    {
                        LicenseChanged?.Invoke(this, new LicenseChangedEventArgs(state, isLicensed, message));
                    }
                    catch (Exception ex)
                    {
                        // A throwing handler is logged and swallowed so it cannot abort a cloud
                        // check or timer callback midway.
                        _log("Error in LicenseChanged handler: " + ex.Message);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Safe to call more than once. It stops the trial timer and the periodic timer.
            if (_disposed) return;
            _disposed = true;
            _trialManager.Stop();
            if (_cloudCheckTimer != null) { _cloudCheckTimer.Dispose(); _cloudCheckTimer = null; }
        }
    }

    /// <summary>
    /// Event args for LicenseChanged.
    /// </summary>
    public class LicenseChangedEventArgs : EventArgs
    {
        public LicenseState State { get; }
        public bool IsLicensed { get; }
        public string Message { get; }

        public LicenseChangedEventArgs(LicenseState state, bool isLicensed, string message)
        {
            State = state;
            IsLicensed = isLicensed;
            Message = message;
        }
    }
}
