/*
 * Root platform entity of a Crestron Home driver: it signs in to the Schlage cloud, turns each
 * lock the API returns into a child SchlageLockEntity, and keeps those locks current by polling.
 * Wizard values arrive through ApplyConfigurationItems, which stores the credentials and, when a
 * connect is needed, calls ShutdownNonBlocking and then StartInitialization. A five-second timer
 * then runs InitializeCloudConnection, which authenticates, discovers locks, registers child
 * controllers and starts polling. A connect and a manual refresh both hold _connectLock, and
 * _shutdownRequested is checked between steps so that a running connect stops early. A
 * LicenseManager built in the constructor supplies RequireLicense to each lock entity and sends
 * status text to the wizard through timers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Resources;
using Crestron.SimplSharp;
using CrestronLicensing;
using SchlageLockDriver.Definitions;
using SchlageLockDriver.Helpers;

namespace SchlageLockDriver
{
    /// <summary>
    /// Schlage Encode-WiFi Smart Lock driver for Crestron Home OS 3 Cloud Entity Driver.
    /// </summary>
    class SchlagePlatformEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// The interval used when the wizard value is unreadable or falls outside the Min to Max
        /// range below.
        /// </summary>
        private const int DefaultPollingIntervalSeconds = 30;
        private const int MinPollingIntervalSeconds = 10;
        private const int MaxPollingIntervalSeconds = 300;

        /// <summary>
        /// Taken from the creation args. It may be null, so Log and LogError check it before each
        /// write.
        /// </summary>
        private readonly DriverControllerLogger _logger;
        /// <summary>
        /// The auth service and API client are replaced together on every connect attempt. The lock
        /// entities created by Discover keep a reference to the client that was current when they
        /// were built.
        /// </summary>
        private SchlageAuthService _authService;
        private SchlageApiClient _apiClient;
        private PollingService _pollingService;

        private string _username;
        private string _password;
        /// <summary>
        /// Read from the wizard as a long and cast to int. It is the value handed to each new
        /// PollingService.
        /// </summary>
        private int _pollingInterval = DefaultPollingIntervalSeconds;
        private bool _debugLogEnabled;

        /// <summary>
        /// Set by ShutdownNonBlocking and cleared by StartInitialization. It is read from timer and
        /// polling threads between steps, which is why it is volatile.
        /// </summary>
        private volatile bool _shutdownRequested;
        /// <summary>
        /// Guarded by _initLock. Only one InitializeCloudConnection gets past its entry check at a
        /// time; any later caller returns at once instead of waiting.
        /// </summary>
        private volatile bool _isInitializing;
        /// <summary>
        /// Becomes true only after RegisterChildDevices has done its first full registration. After
        /// that, RegisterChildDevices switches to the add-only path in UpdateChildDevices.
        /// </summary>
        private bool _initialized;
        private readonly object _initLock = new object();
        // Held by a connect or a refresh for its whole run, so no two of them ever overlap.
        private readonly object _connectLock = new object();

        // Device entities keyed by lock deviceId
        private readonly Dictionary<string, SchlageLockEntity> _lockEntities = new Dictionary<string, SchlageLockEntity>();

        // Init timer
        private CTimer _initTimer;

        #region License Management

        /// <summary>
        /// Remains null when the processor MAC cannot be read or when construction of the manager
        /// throws. In that case RequireLicense refuses every operation.
        /// </summary>
        private LicenseManager _license;
        /// <summary>
        /// A one-shot debounce timer. Each call to ScheduleLicenseUiUpdate stops the pending one
        /// and starts a new one.
        /// </summary>
        private CTimer _licenseUiTimer;
        private CTimer _licenseUiBurstTimer;
        /// <summary>
        /// Counts the ticks of the burst timer, which stops itself after 20 updates.
        /// </summary>
        private int _licenseUiBurstCount;
        /// <summary>
        /// Runs only while the license is in the Trial state, so that the remaining-time text keeps
        /// refreshing.
        /// </summary>
        private CTimer _trialCountdownTimer;
        private string _processorMac = string.Empty;
        /// <summary>
        /// Holds the last licensed state that was seen. OnLicenseChanged uses it to detect a change
        /// from unlicensed to licensed.
        /// </summary>
        private bool _prevIsLicensed = true;

        private const string LicenseDriverId = "schlage-lock-driver";

        /// <summary>
        /// Used only when the SCHLAGE_LICENSE_API_URL environment variable is not set.
        /// </summary>
        private const string LicenseApiBaseUrl = "https://license.renvenia.example";
        private const string LicenseStoragePath = "/user/Data/ThirdParty/RenveNia/schlage-lock-driver";

        #endregion

        #region Constructor

        /// <summary>
        /// Licensing is set up at the end of the constructor, so the license state and the wizard
        /// status text exist before any configuration is applied.
        /// </summary>
        public SchlagePlatformEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            // The logger is assigned before the diagnostic callback and licensing setup run,
            // because both of them log through Log.
            _logger = args.Logger;

            // Install the upward diagnostic callback so DebugFileLogger exceptions surface in the Home log
            DebugFileLogger.SetDiagnosticCallback(msg => Log("Schlage: " + msg));

            // Builds the configuration controller. ApplyConfigurationItems is the only apply
            // handler; the other two handler slots are left null.
            DataDrivenConfigurationControllerArgs ddArgs =
                DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId);
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                ddArgs,
                ApplyConfigurationItems,
                null,
                null);

            // Initialize licensing early in construction.
            InitializeLicensing();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The object the Home wizard talks to. UpdateLicenseConfigUI pushes status values back
        /// through its NotifyValuesChanged.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Maps each child controller id (for example "schlage-" plus the deviceId) to the manifest
        /// entry that Home shows as a managed lock.
        /// </summary>
        [EntityProperty(Id = "platform:managedDevices", Type = DriverEntityValueType.CustomObject, ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices { get; private set; }

        /// <summary>
        /// A manual refresh from Home. It runs only while an authenticated session exists and
        /// returns silently otherwise.
        /// </summary>
        [EntityCommand(Id = "platform:refreshDevices")]
        public void RefreshDevices()
        {
            Log("Schlage: Refresh devices requested.");
            // Before any connect has completed, _authService is null, so the request does nothing.
            if (_apiClient != null && _authService != null && _authService.IsAuthenticated)
            {
                try
                {
                    // Preserve existing entities (and their in-memory access codes) — just re-poll for fresh state
                    lock (_connectLock)
                    {
                        // Existing lock entities are updated in place. Locks not seen before get
                        // new entities, which RegisterChildDevices then registers. If no child has
                        // been registered yet, this becomes the first full registration.
                        Discover();
                        RegisterChildDevices();
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and swallowed, so the Home command never fails. The lock
                    // is still released when the using block exits.
                    LogError($"Schlage: RefreshDevices error — {e.Message}");
                }
            }
        }

        /// <summary>
        /// Set true once authentication succeeds and false when it fails. Nothing in this class
        /// sets it false on shutdown.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; }

        /// <summary>
        /// Set true only after discovery and polling startup finish. This happens even when no
        /// locks were found.
        /// </summary>
        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get; set; }

        /// <summary>
        /// Home is told about the new value only through these explicit notifications. Setting the
        /// property by itself does not notify Home.
        /// </summary>
        private void NotifyOnlineChanged()
        {
            NotifyPropertyChanged(
                "onlineIndicator:isOnline",
                new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        private void NotifyReadyChanged()
        {
            NotifyPropertyChanged(
                "readyIndicator:isReady",
                new DriverEntityValue(ReadyIndicatorIsReady));
        }

        #endregion

        #region Configuration Management

        /// <summary>
        /// Entry point for every wizard action. Returning null tells Home there are no field
        /// errors. Any exception is logged and also ends in null, so the wizard never sees a
        /// failure from here.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                Log(string.Format("Schlage: ApplyConfigurationItems — action={0}, stepId={1}, valueCount={2}",
                    action, stepId ?? "(null)", values != null ? values.Count : 0));

                // Any action other than these three falls through and returns null without effect.
                switch (action)
                {
                    case DataDrivenConfigurationController.ApplyConfigurationAction.ApplyAll:
                        return HandleApplyAll(values);

                    case DataDrivenConfigurationController.ApplyConfigurationAction.ApplyStep:
                        return HandleApplyStep(stepId, values);

                    case DataDrivenConfigurationController.ApplyConfigurationAction.ClearValues:
                        HandleClearValues(values);
                        break;
                }
            }
            catch (Exception e)
            {
                LogError(string.Format("Schlage: ApplyConfigurationItems UNHANDLED ERROR — {0}: {1}",
                    e.GetType().Name, e.Message));
            }
            return null;
        }

        /// <summary>
        /// Handles the whole-form save. It reconnects only when the driver is not yet initialized,
        /// or when the username, password or polling interval changed. For example, changing the
        /// interval from 30 to 60 triggers a shutdown followed by a new five-second connect.
        /// </summary>
        private ConfigurationItemErrors HandleApplyAll(IDictionary<string, DriverEntityValue?> values)
        {
            // Snapshot current credentials before reading new ones so we can detect actual changes
            string prevUsername = _username;
            string prevPassword = _password;
            int prevPollingInterval = _pollingInterval;

            // Blank username or password values do not overwrite stored ones, so the snapshot
            // comparison only sees real changes.
            ExtractConfigValues(values);

            DriverEntityValue? checkLicenseVal;
            // CheckLicense acts as a one-shot trigger. The cloud check runs on a thread-pool
            // thread, so the save is not held up by the network call, and any failure there is
            // ignored.
            if (values.TryGetValue("CheckLicense", out checkLicenseVal) && checkLicenseVal.HasValue && _license != null)
            {
                bool doCheck = false;
                // A value that cannot be read as a bool is treated as false.
                try { doCheck = checkLicenseVal.Value.GetValue<bool>(); }
                catch { }

                if (doCheck)
                {
                    Log("Schlage: ApplyAll — CheckLicense requested, scheduling cloud check.");
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { _license.CheckNow(); }
                        catch { }
                    });
                }
            }

            // Always push a license UI refresh so the Licensing page reflects current state
            ScheduleLicenseUiUpdate();

            Log(string.Format("Schlage: ApplyAll — username='{0}', polling={1}s, initialized={2}",
                _username, _pollingInterval, _initialized));

            // With either credential missing, any existing connection is left as it is.
            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))
            {
                Log("Schlage: ApplyAll — credentials missing, skipping initialization.");
                return null;
            }

            bool credentialsChanged = _username != prevUsername || _password != prevPassword || _pollingInterval != prevPollingInterval;

            if (!_initialized || credentialsChanged)
            {
                Log(string.Format("Schlage: ApplyAll — reconnecting (initialized={0}, credentialsChanged={1}).",
                    _initialized, credentialsChanged));
                // The shutdown must come first. It sets _shutdownRequested so a running attempt
                // stops at its next check, and StartInitialization then clears the flag for the
                // new attempt.
                ShutdownNonBlocking();
                StartInitialization();
            }
            else
            {
                Log("Schlage: ApplyAll — credentials unchanged and driver already initialized, skipping reconnect.");
            }

            return null;
        }

        /// <summary>
        /// Handles single wizard pages. Unlike ApplyAll, the final Apply (stepId null) and the
        /// DebugLog step always reconnect, whether or not anything changed.
        /// </summary>
        private ConfigurationItemErrors HandleApplyStep(string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            ExtractConfigValues(values);
            Log(string.Format("Schlage: ApplyStep '{0}' — username='{1}', polling={2}s", stepId, _username, _pollingInterval));

            // Only the License page schedules a status refresh here. Other pages rely on the burst
            // and trial timers.
            if (stepId == "License")
            {
                // Keep the License wizard page status text fresh
                ScheduleLicenseUiUpdate();
            }

            DriverEntityValue? checkLicenseVal;
            if (values.TryGetValue("CheckLicense", out checkLicenseVal) && checkLicenseVal.HasValue && _license != null)
            {
                bool doCheck = false;
                try { doCheck = checkLicenseVal.Value.GetValue<bool>(); }
                catch { }

                if (doCheck)
                {
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { _license.CheckNow(); }
                        catch { }
                    });
                }
            }

            // Credential checks run only on the CloudAuth page and on the final Apply. Each error
            // is keyed by the field name, and only the first missing field is reported.
            if (stepId == "CloudAuth" || stepId == null)
            {
                if (string.IsNullOrEmpty(_username))
                {
                    return new ConfigurationItemErrors(new Dictionary<string, string> { { "Username", "Email address is required" } }, null);
                }
                if (string.IsNullOrEmpty(_password))
                {
                    return new ConfigurationItemErrors(new Dictionary<string, string> { { "Password", "Password is required" } }, null);
                }
            }

            // Only initialize on the final "Apply" button (stepId == null) or DebugLog step
            if (stepId == null || stepId == "DebugLog")
            {
                // A value outside 10 to 300 seconds falls back to the 30-second default.
                if (_pollingInterval < MinPollingIntervalSeconds || _pollingInterval > MaxPollingIntervalSeconds)
                    _pollingInterval = DefaultPollingIntervalSeconds;

                // This is the same shutdown-then-start order used by HandleApplyAll, so any
                // attempt already running is asked to stop.
                ShutdownNonBlocking();
                StartInitialization();
            }

            return null;
        }

        /// <summary>
        /// Copies recognised keys into fields. Keys that are absent leave the current values
        /// untouched.
        /// </summary>
        private void ExtractConfigValues(IDictionary<string, DriverEntityValue?> values)
        {
            // Diagnostic: list every key the Home wizard handed us so we can see exactly what keys the Configure UI submits
            Log("Schlage: Config keys received: [" + string.Join(", ", values.Keys) + "]");

            DriverEntityValue? val;
            // An empty or null username is ignored, so a wizard that leaves the field blank keeps
            // the stored value.
            if (values.TryGetValue("Username", out val) && val.HasValue)
            {
                string v = val.Value.GetValue<string>();
                if (!string.IsNullOrEmpty(v)) _username = v;
                Log("Schlage: Config — Username present: " + (!string.IsNullOrEmpty(v)));
            }
            if (values.TryGetValue("Password", out val) && val.HasValue)
            {
                string v = val.Value.GetValue<string>();
                // Same rule as the username. The presence flag is logged, but the password value
                // itself is not.
                if (!string.IsNullOrEmpty(v)) _password = v;
                Log("Schlage: Config — Password present: " + (!string.IsNullOrEmpty(v)));
            }
            else
            {
                Log("Schlage: Config — Password key NOT found in values dictionary.");
            }
            if (values.TryGetValue("PollingInterval", out val) && val.HasValue)
            {
                // The wizard number arrives as a long. If reading it fails, the interval falls
                // back to 30 seconds instead of keeping the old value.
                try { _pollingInterval = (int)val.Value.GetValue<long>(); }
                catch { _pollingInterval = DefaultPollingIntervalSeconds; }
            }
            if (values.TryGetValue("EnableDebugLog", out val) && val.HasValue)
            {
                bool v = false;
                try { v = val.Value.GetValue<bool>(); }
                catch { }

                // The file logger is only switched when the checkbox and its current state differ,
                // so repeated saves with the same value do nothing.
                if (v && !DebugFileLogger.IsEnabled)
                {
                    string logPath = "/user/Data/ThirdParty/RenveNia/schlage-lock-driver/debug.log";
                    DebugFileLogger.Enable(logPath);
                    // Use Log() so the entry appears in both the driver log and the new file
                    Log("Schlage: Debug file logging ENABLED via wizard checkbox - target path " + logPath);
                }
                else if (!v && DebugFileLogger.IsEnabled)
                {
                    // This message is logged before the logger is disabled, so it still reaches
                    // the file.
                    Log("Schlage: Debug file logging DISABLED via wizard checkbox.");
                    DebugFileLogger.Disable();
                }
                _debugLogEnabled = v;
            }
        }

        /// <summary>
        /// Clears only the credentials named in the request and disconnects. No new connection is
        /// scheduled afterwards.
        /// </summary>
        private void HandleClearValues(IDictionary<string, DriverEntityValue?> values)
        {
            if (values.ContainsKey("Username")) _username = string.Empty;
            if (values.ContainsKey("Password")) _password = string.Empty;
            ShutdownNonBlocking();
        }

        /// <summary>
        /// Cancels any pending start timer and schedules a fresh connect five seconds later on a
        /// timer thread.
        /// </summary>
        private void StartInitialization()
        {
            // Cleared here so the newly scheduled attempt is not aborted by the flag that
            // ShutdownNonBlocking just set.
            _shutdownRequested = false;

            // Cancel any pending init timer
            CTimer timer = _initTimer;
            _initTimer = null;
            if (timer != null) { try { timer.Stop(); } catch { } }

            // The flag is reset so the new attempt is not skipped by a stale value. An attempt
            // that is still running on another thread is not stopped by this; the new one waits
            // for it to end.
            lock (_initLock) { _isInitializing = false; }

            Log("Schlage: Scheduling cloud connection in 5 seconds...");
            // The connect runs on the timer's thread, so a wizard save returns without waiting for
            // the network.
            _initTimer = new CTimer(InitTimerCallback, null, 5000L);
        }

        private void InitTimerCallback(object state)
        {
            InitializeCloudConnection();
        }

        /// <summary>
        /// Runs one connect attempt: authenticate, discover, register, then start polling. Every
        /// early return and every exception still passes through the finally block, which clears
        /// _isInitializing and releases _connectLock.
        /// </summary>
        private void InitializeCloudConnection()
        {
            if (_shutdownRequested)
            {
                Log("Schlage: Shutdown requested before init started, aborting.");
                return;
            }

            // An attempt that finds another one already in progress returns without taking
            // _connectLock.
            lock (_initLock)
            {
                if (_isInitializing)
                {
                    Log("Schlage: Initialization already in progress, skipping.");
                    return;
                }
                _isInitializing = true;
            }

            // Entered before the try block, so the finally block only ever exits a lock that this
            // thread holds. A RefreshDevices call waits here until the connect finishes.
            Monitor.Enter(_connectLock);
            try
            {
                Log("Schlage Lock Driver: Connecting to Schlage cloud...");

                // A new auth service and client are built on every attempt, so a session from the
                // old credentials is never reused.
                _authService = new SchlageAuthService();
                _apiClient = new SchlageApiClient(_authService, msg => Log(msg));

                // Authenticate
                if (_shutdownRequested) { Log("Schlage: Shutdown requested, aborting init."); return; }
                Log("Schlage: Authenticating...");
                try
                {
                    _authService.Authenticate(_username, _password);
                }
                catch (Exception authEx)
                {
                    // A failed login marks the platform both offline and not ready, and no polling
                    // is started.
                    Log($"Schlage: Authentication failed: {authEx.Message}");
                    OnlineIndicatorIsOnline = false;
                    ReadyIndicatorIsReady = false;
                    NotifyOnlineChanged();
                    NotifyReadyChanged();
                    return;
                }
                if (_shutdownRequested) { return; }
                Log("Schlage: Authenticated. UserId=" + _authService.UserId);
                OnlineIndicatorIsOnline = true;
                NotifyOnlineChanged();

                // Discovery
                if (_shutdownRequested) { Log("Schlage: Shutdown requested, aborting init."); return; }
                Discover();

                // Register child devices ONLY if discovery found locks
                if (_shutdownRequested) { Log("Schlage: Shutdown requested, aborting init."); return; }
                // With no locks, RegisterChildDevices is not called, so _initialized stays false.
                // The next ApplyAll then reconnects even if nothing changed.
                if (_lockEntities.Count == 0)
                {
                    Log("Schlage: WARNING — No locks found after discovery.");
                }
                else
                {
                    Log("Schlage: Registering " + _lockEntities.Count + " child entities...");
                    RegisterChildDevices();
                }

                // Start polling
                if (_pollingService != null) _pollingService.Dispose();
                _pollingService = new PollingService(PollAllLocks, _pollingInterval);
                _pollingService.Start();

                // Ready is reported only after polling has started.
                ReadyIndicatorIsReady = true;
                NotifyReadyChanged();
                Log($"Schlage: Connected — {_lockEntities.Count} lock(s).");
            }
            catch (Exception e)
            {
                // An exception caused by a shutdown in the middle of the connect is logged as an
                // abort, not as an error.
                if (_shutdownRequested) { Log("Schlage: Init aborted due to shutdown."); return; }
                LogError($"Schlage: Initialization error — {e.GetType().Name}: {e.Message}");
            }
            finally
            {
                lock (_initLock) { _isInitializing = false; }
                Monitor.Exit(_connectLock);
            }
        }

        #endregion

        #region Discovery

        /// <summary>
        /// Asks the API for the current locks and merges them into _lockEntities by deviceId. Known
        /// locks are updated in place. Unknown ones get a new entity whose access codes are loaded
        /// before it is stored. Nothing is ever removed here.
        /// </summary>
        private void Discover()
        {
            if (_shutdownRequested) return;
            Log("Schlage: Starting discovery...");

            // The session is checked or renewed before the lock list is requested, because
            // RefreshDevices can call this long after login.
            _authService.EnsureAuthenticated();

            List<Models.SchlageDevice> locks = _apiClient.GetLocks();
            if (locks == null || locks.Count == 0)
            {
                Log("Schlage: No locks returned from API.");
                return;
            }

            Log("Schlage: API returned " + locks.Count + " lock(s).");

            foreach (var lockDevice in locks)
            {
                if (_shutdownRequested) return;
                // Locks without a deviceId are skipped, since the id is the dictionary key and
                // part of the controller id.
                if (string.IsNullOrEmpty(lockDevice.DeviceId)) continue;

                SchlageLockEntity existing;
                if (_lockEntities.TryGetValue(lockDevice.DeviceId, out existing))
                {
                    // Preserve existing entity and its in-memory access codes — only refresh metadata
                    existing.UpdateFromPoll(lockDevice);
                    Log("Schlage: Updated existing lock '" + (lockDevice.Name ?? lockDevice.DeviceId) + "'");
                }
                else
                {
                    // The controller id is "schlage-" plus the deviceId, so a lock "abc" becomes
                    // "schlage-abc". RequireLicense is passed as a delegate, which lets the entity
                    // check the license itself.
                    var lockEntity = new SchlageLockEntity(
                        "schlage-" + lockDevice.DeviceId,
                        lockDevice,
                        _apiClient,
                        msg => Log(msg),
                        RequireLicense
                    );
                    // Access codes are loaded before the entity is added to the dictionary, so a
                    // poll cannot find an entity that is only partly set up.
                    lockEntity.RefreshAccessCodes();
                    lock (_lockEntities) { _lockEntities[lockDevice.DeviceId] = lockEntity; }
                    Log("Schlage: Discovered lock '" + (lockDevice.Name ?? lockDevice.DeviceId) + "' (" + (lockDevice.ModelName ?? "unknown model") + ")");
                }
            }

            Log("Schlage: Discovery complete — " + _lockEntities.Count + " lock(s).");
        }

        /// <summary>
        /// The first call registers every known lock as a child controller and publishes the full
        /// manifest. Later calls hand over to UpdateChildDevices, which only adds locks.
        /// </summary>
        private void RegisterChildDevices()
        {
            if (_initialized)
            {
                Log("Schlage: Re-discovery — updating existing child devices...");
                UpdateChildDevices();
                return;
            }

            var controllers = new List<ConfigurableDriverEntity>();
            var newManifest = new Dictionary<string, PlatformManagedDevice>();

            foreach (var pair in _lockEntities)
            {
                SchlageLockEntity lockEntity = pair.Value;
                string ctrlId = lockEntity.ControllerId;
                // Each child controller gets the lock entity as its entity, and no extra
                // configuration object.
                controllers.Add(new ConfigurableDriverEntity(ctrlId, lockEntity, null));

                // Manifest entry shown in Home. A missing model falls back to fixed text, and the
                // serial number is passed through as it is.
                var managed = new PlatformManagedDevice(
                    DeviceUxCategory.Lock,
                    lockEntity.DeviceInformationModel ?? "Schlage Lock",
                    "Schlage",
                    lockEntity.DeviceInformationModel ?? "Encode",
                    lockEntity.DeviceInformationSerialNumber);
                newManifest[ctrlId] = managed;
            }

            Log("Schlage: Calling UpdateSubControllers with " + controllers.Count + " controllers...");

            // Register child controllers FIRST, then set ManagedDevices property
            // and call NotifyPropertyChanged.
            UpdateSubControllers(controllers, null);
            // Set straight after registration, so a later refresh takes the add-only path and does
            // not register the same controllers again.
            _initialized = true;

            // Set property + notify AFTER child controllers are registered
            ManagedDevices = newManifest;
            Log("Schlage: Calling NotifyPropertyChanged for platform:managedDevices with " + newManifest.Count + " entries...");
            NotifyPropertyChanged("platform:managedDevices",
                CreateValueForEntries(ManagedDevices));

            Log("Schlage: Pushing initial state for " + _lockEntities.Count + " child entities...");
            // Each child's initial state is pushed on its own. One failure is logged and does not
            // stop the rest.
            foreach (var pair in _lockEntities)
            {
                try { pair.Value.NotifyInitialState(); }
                catch (Exception ex) { Log("Schlage: Error pushing initial state for " + pair.Key + ": " + ex.Message); }
            }

            Log("Schlage: Registered " + controllers.Count + " child devices with Crestron Home.");
        }

        /// <summary>
        /// Adds controllers only for locks whose controller id is not yet in the manifest, then
        /// republishes the manifest. Entries already present, including locks the API no longer
        /// returns, are kept.
        /// </summary>
        private void UpdateChildDevices()
        {
            // Register any NEW entities that were added during re-discovery
            var newControllers = new List<ConfigurableDriverEntity>();
            // Works on a copy, so the published dictionary is not changed until the new one is
            // assigned as a whole.
            var prevManifest = ManagedDevices != null ? new Dictionary<string, PlatformManagedDevice>(ManagedDevices) : new Dictionary<string, PlatformManagedDevice>();

            foreach (var pair in _lockEntities)
            {
                string ctrlId = pair.Value.ControllerId;
                if (!prevManifest.ContainsKey(ctrlId))
                {
                    // New lock discovered — register it
                    newControllers.Add(new ConfigurableDriverEntity(ctrlId, pair.Value, null));
                    var managed = new PlatformManagedDevice(
                        DeviceUxCategory.Lock,
                        pair.Value.DeviceInformationModel ?? "Schlage Lock",
                        "Schlage",
                        pair.Value.DeviceInformationModel ?? "Encode",
                        pair.Value.DeviceInformationSerialNumber);
                    prevManifest[ctrlId] = managed;
                }
            }

            // UpdateSubControllers is called only when something new exists. Only the newly added
            // entities push their initial state.
            if (newControllers.Count > 0)
            {
                UpdateSubControllers(newControllers, null);
                foreach (var c in newControllers)
                {
                    var le = c.Entity as SchlageLockEntity;
                    if (le != null) le.NotifyInitialState();
                }
            }

            ManagedDevices = prevManifest;
            NotifyPropertyChanged("platform:managedDevices",
                CreateValueForEntries(ManagedDevices));
        }

        #endregion

        #region Polling

        /// <summary>
        /// Called by PollingService. It fetches all locks in one request and hands each result to
        /// the matching entity. A lock with no entity is ignored; it only appears after a refresh
        /// or a reconnect.
        /// </summary>
        private void PollAllLocks()
        {
            if (_shutdownRequested) return;
            try
            {
                _authService.EnsureAuthenticated();
                List<Models.SchlageDevice> locks = _apiClient.GetLocks();
                // A null list skips this round. An empty list simply updates nothing.
                if (locks == null) return;

                foreach (var lockDevice in locks)
                {
                    if (_shutdownRequested) return;
                    SchlageLockEntity lockEntity = null;
                    // The lookup is locked against a refresh or shutdown changing the dictionary.
                    lock (_lockEntities)
                    {
                        if (!string.IsNullOrEmpty(lockDevice.DeviceId))
                            _lockEntities.TryGetValue(lockDevice.DeviceId, out lockEntity);
                    }
                    if (lockEntity != null)
                    {
                        lockEntity.UpdateFromPoll(lockDevice);
                    }
                }
            }
            catch (Exception e)
            {
                // Poll failures are logged at Info level and the next round retries, so a brief
                // cloud outage does not stop the poller.
                Log($"Schlage: PollAllLocks error: {e.Message}");
            }
        }

        #endregion

        #region Shutdown

        /// <summary>
        /// Stops everything that would act on the current session without waiting for a running
        /// connect. The set flag makes that connect stop at its next check. Registered child
        /// controllers and the manifest are not touched here.
        /// </summary>
        private void ShutdownNonBlocking()
        {
            try
            {
                _shutdownRequested = true;

                CTimer timer = _initTimer;
                _initTimer = null;
                // The timer is detached before being stopped, so a later StartInitialization never
                // stops the new timer by mistake.
                if (timer != null) { try { timer.Stop(); } catch { } }

                if (_pollingService != null) _pollingService.Stop();
                // The session is invalidated so that a poll or connect still in flight fails
                // instead of using the old login.
                if (_authService != null) _authService.InvalidateSession();

                lock (_initLock) { _isInitializing = false; }

                // Clearing the entities means the next Discover builds new entities with the new
                // API client.
                lock (_lockEntities) { _lockEntities.Clear(); }
                _initialized = false;
                Log("Schlage: Driver disconnected (non-blocking).");
            }
            catch (Exception e)
            {
                LogError($"Schlage: ShutdownNonBlocking error — {e.Message}");
            }
        }

        #endregion

        #region Logging

        /// <summary>
        /// Each message goes to the Home driver log, when a logger exists, and to the debug file.
        /// The debug file only writes while it is enabled.
        /// </summary>
        internal void Log(string message)
        {
            if (_logger != null)
                _logger.Log(ControllerId, LogEntryLevel.Info, message);
            DebugFileLogger.Write("INFO", message);
        }

        internal void LogError(string message)
        {
            if (_logger != null)
                _logger.Log(ControllerId, LogEntryLevel.Error, message);
            DebugFileLogger.Write("ERROR", message);
        }

        /// <summary>
        /// Builds and starts the license manager once. The processor MAC from adapter 0 identifies
        /// this processor; without it, licensing is skipped and _license stays null.
        /// </summary>
        private void InitializeLicensing()
        {
            if (_license != null) return;
            try
            {
                _processorMac = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(_processorMac))
                {
                    LogError("Schlage: Unable to initialize licensing because the processor MAC address could not be resolved.");
                    return;
                }

                // The trial lasts 2 hours and the cloud check repeats every 24 hours. The API base
                // can be replaced through the SCHLAGE_LICENSE_API_URL environment variable.
                _license = new LicenseManager(new LicenseConfig
                {
                    DriverId = LicenseDriverId,
                    DriverVersion = GetDriverVersion(),
                    ProcessorMac = _processorMac,
                    ApiBaseUrl = Environment.GetEnvironmentVariable("SCHLAGE_LICENSE_API_URL") ?? LicenseApiBaseUrl,
                    RsaPublicKeyXml = LicenseKeys.RsaPublicKey,
                    OfflineKeySecret = LicenseKeys.GetOfflineSecret(),
                    StoragePath = LicenseStoragePath,
                    TrialDurationHours = 2,
                    CloudCheckIntervalHours = 24,
                    Logger = msg => Log("[License] " + msg),
                    TelemetryProvider = CreateTelemetryInfo
                });

                // The handler is attached before Initialize, so a state change raised during
                // startup is already seen.
                _license.LicenseChanged += OnLicenseChanged;
                _license.Initialize();
                _prevIsLicensed = _license.IsLicensed;
                UpdateTrialCountdownTimer(_license.State);
                // One immediate UI push, one debounced push and a short burst follow. Together
                // they cover a wizard whose controller is not ready to receive values yet.
                try { UpdateLicenseConfigUI(); } catch { }
                ScheduleLicenseUiUpdate();
                StartLicenseUiBurst();
            }
            catch (Exception e)
            {
                LogError("Schlage: Licensing initialization failed: " + e.Message);
            }
        }

        /// <summary>
        /// Collects processor details for license telemetry. Environment.TickCount is in
        /// milliseconds and turns negative after about 24.9 days of uptime; in that case the uptime
        /// is reported as 0.
        /// </summary>
        private TelemetryInfo CreateTelemetryInfo()
        {
            long uptimeSeconds = 0;
            if (Environment.TickCount > 0)
            {
                uptimeSeconds = Environment.TickCount / 1000;
            }

            return new TelemetryInfo
            {
                ProcessorModel = CrestronEnvironment.DevicePlatform.ToString(),
                FirmwareVersion = CrestronEnvironment.OSVersion.Firmware,
                OsVersion = CrestronEnvironment.OSVersion.Version != null ? CrestronEnvironment.OSVersion.Version.ToString() : string.Empty,
                UptimeSeconds = uptimeSeconds,
                ConfiguredEntities = _lockEntities.Count,
                Timezone = TimeZone.CurrentTimeZone.StandardName
            };
        }

        /// <summary>
        /// Runs on every license state change. It refreshes the trial timer and the UI, and
        /// reconnects only when the license goes from unlicensed to licensed while a username is
        /// stored.
        /// </summary>
        private void OnLicenseChanged(object sender, LicenseChangedEventArgs e)
        {
            Log("[License] State changed: " + e.State.ToString() + " - " + e.Message);
            bool wasLicensed = _prevIsLicensed;
            _prevIsLicensed = e.IsLicensed;
            UpdateTrialCountdownTimer(e.State);
            ScheduleLicenseUiUpdate();

            // If the cloud just re-licensed us after we locked ourselves out (either on expired trial
            // or because the server revoked us), resume normal operation and rediscover devices.
            if (e.IsLicensed && !wasLicensed && !string.IsNullOrEmpty(_username))
            {
                Log("[License] License restored — restarting Schlage cloud connection.");
                if (_pollingService != null)
                {
                    // Each step is wrapped on its own, so a failed Stop still lets Dispose run and
                    // clears the field.
                    try { _pollingService.Stop(); } catch { }
                    try { _pollingService.Dispose(); } catch { }
                    _pollingService = null;
                }
                // StartInitialization clears _shutdownRequested itself, so no shutdown call is
                // needed before it.
                StartInitialization();
            }
        }

        /// <summary>
        /// Keeps exactly one trial refresh timer while the state is Trial. The timer is created
        /// only if none exists, and it is removed for any other state.
        /// </summary>
        private void UpdateTrialCountdownTimer(LicenseState state)
        {
            if (state == LicenseState.Trial)
            {
                if (_trialCountdownTimer == null)
                {
                    // Start a periodic timer to update the countdown every 30 seconds
                    _trialCountdownTimer = new CTimer(_ => {
                        ScheduleLicenseUiUpdate();
                    }, null, 30000, 30000); // 30 seconds interval
                }
            }
            else
            {
                if (_trialCountdownTimer != null)
                {
                    try { _trialCountdownTimer.Stop(); } catch { }
                    _trialCountdownTimer = null;
                }
            }
        }

        /// <summary>
        /// Debounces status updates. Each call restarts the 750 ms wait, so five calls made within
        /// half a second produce one UpdateLicenseConfigUI call, 750 ms after the last of them.
        /// </summary>
        private void ScheduleLicenseUiUpdate()
        {
            try
            {
                CTimer existing = _licenseUiTimer;
                _licenseUiTimer = null;
                if (existing != null) { try { existing.Stop(); } catch { } }

                _licenseUiTimer = new CTimer(delegate(object _)
                {
                    UpdateLicenseConfigUI();
                }, null, 750L);
            }
            catch (Exception e)
            {
                LogError("Schlage: ScheduleLicenseUiUpdate error: " + e.Message);
            }
        }

        /// <summary>
        /// Refreshes the wizard status 20 times, first after 250 ms and then every 1500 ms, so the
        /// last update runs about 28.75 seconds after start (250 + 19 × 1500 ms).
        /// </summary>
        private void StartLicenseUiBurst()
        {
            try
            {
                CTimer existing = _licenseUiBurstTimer;
                _licenseUiBurstTimer = null;
                if (existing != null) { try { existing.Stop(); } catch { } }

                _licenseUiBurstCount = 0;
                _licenseUiBurstTimer = new CTimer(delegate(object _)
                {
                    try { UpdateLicenseConfigUI(); }
                    catch { }

                    _licenseUiBurstCount++;
                    // Once 20 ticks have run, the timer detaches and stops itself.
                    if (_licenseUiBurstCount >= 20)
                    {
                        CTimer timer = _licenseUiBurstTimer;
                        _licenseUiBurstTimer = null;
                        if (timer != null) { try { timer.Stop(); } catch { } }
                    }
                }, null, 250L, 1500L);
            }
            catch (Exception e)
            {
                LogError("Schlage: StartLicenseUiBurst error: " + e.Message);
            }
        }

        /// <summary>
        /// Sends three wizard values: the status text, the processor MAC and CheckLicense, which is
        /// reset to false so the checkbox works as a one-shot trigger.
        /// </summary>
        private void UpdateLicenseConfigUI()
        {
            try
            {
                string licenseStatus;
                if (_license != null && _license.State == LicenseState.Trial)
                {
                    // Remaining trial time sets the text. For example, 90.4 minutes shows as "90
                    // minutes", 30 seconds shows the under-one-minute text, and zero or less falls
                    // back to the manager's own message.
                    TimeSpan remaining = _license.GetTrialRemainingTime();
                    if (remaining.TotalMinutes >= 1)
                    {
                        licenseStatus = string.Format("Trial active — {0:F0} minutes remaining", remaining.TotalMinutes);
                    }
                    else if (remaining.TotalSeconds > 0)
                    {
                        licenseStatus = "Trial active — less than 1 minute remaining";
                    }
                    else
                    {
                        licenseStatus = _license.StatusMessage;
                    }
                }
                else
                {
                    licenseStatus = _license != null ? _license.StatusMessage : "Not initialized";
                }

                string mac = _processorMac ?? string.Empty;

                var updates = new List<KeyValuePair<string, DriverEntityValue?>>();
                updates.Add(new KeyValuePair<string, DriverEntityValue?>(
                    "LicenseStatus", new DriverEntityValue(licenseStatus)));
                updates.Add(new KeyValuePair<string, DriverEntityValue?>(
                    "ProcessorMac", new DriverEntityValue(mac)));
                updates.Add(new KeyValuePair<string, DriverEntityValue?>(
                    "CheckLicense", new DriverEntityValue(false)));

                // Skipped when the configuration controller does not exist yet.
                if (ConfigurationController != null)
                {
                    ConfigurationController.NotifyValuesChanged(updates);
                }
            }
            catch (Exception e)
            {
                LogError("Schlage: License config UI update error: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when a license manager exists and reports a valid license. Otherwise
        /// it logs the blocked operation with the reason and schedules a status refresh.
        /// </summary>
        internal bool RequireLicense(string operation)
        {
            if (_license != null && _license.IsLicensed) return true;
            string msg = _license != null ? _license.StatusMessage : "Licensing not initialized.";
            Log(operation + " blocked - Schlage driver not licensed. " + msg);
            ScheduleLicenseUiUpdate();
            return false;
        }

        /// <summary>
        /// Reports the assembly version to the license manager, or a fixed version string when the
        /// assembly has none.
        /// </summary>
        private static string GetDriverVersion()
        {
            Version version = typeof(SchlagePlatformEntity).Assembly.GetName().Version;
            return version != null ? version.ToString() : "2.0000.0000";
        }

        #endregion
    }
}
