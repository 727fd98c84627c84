/*
 * Represents one lock as a driver entity. Device attributes are mapped onto lock, battery,
 * device-information, name and indicator properties, and each entity command is turned into a call
 * on the API client. The constructor and UpdateFromPoll both run ApplyDeviceState, which only sets
 * property values. NotifyInitialState and UpdateFromPoll then publish every property through
 * SafeNotify. Each command first asks the optional licence callback, then changes local state from
 * the call's result and notifies only what it changed. Access codes are kept as users in a
 * dictionary guarded by _userLock, which RefreshAccessCodes rebuilds from the lock and the add,
 * remove and modify commands read and edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK;
using SchlageLockDriver.Definitions;
using SchlageLockDriver.Models;

namespace SchlageLockDriver
{
    /// <summary>
    /// Entity model for a single Schlage lock device.
    /// Maps the Crestron Lock contract capabilities to Schlage lock properties and commands.
    /// </summary>
    internal class SchlageLockEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Client used for every remote read and write; commands pass it the DeviceId of the
        /// current _device snapshot.
        /// </summary>
        private readonly SchlageApiClient _api;
        /// <summary>
        /// The constructor replaces a null log with a no-op, so every _log call can be made without
        /// a null check.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Called with an operation name such as "Lock" before each command runs; a null delegate
        /// is accepted and means every operation is allowed (see CheckLicensed).
        /// </summary>
        private readonly Func<string, bool> _requireLicense;
        /// <summary>
        /// Latest device snapshot; UpdateFromPoll replaces it, so commands issued after a poll use
        /// the newest DeviceId and attributes.
        /// </summary>
        private SchlageDevice _device;

        /// <summary>
        /// Published as entryUserManagement:maxNumberOfUsers through
        /// EntryUserManagementMaxNumberOfUsers.
        /// </summary>
        private const uint MaxUsers = 100;

        // Entry user management state
        private readonly Dictionary<string, EntryUserManagementUser> _users = new Dictionary<string, EntryUserManagementUser>();
        /// <summary>
        /// Guards _users across the user commands, the users property getter and
        /// RefreshAccessCodes, which may run on different threads.
        /// </summary>
        private readonly object _userLock = new object();

        // Value ranges
        private readonly DriverEntityValueRange _pinRange = new DriverEntityValueRange(4, 8, null);
        /// <summary>
        /// Auto-lock delay bounds of 0 to 600, in seconds per LockSetAutoLockDelay's parameter; 0
        /// is also how a disabled auto-lock is reported.
        /// </summary>
        private readonly DriverEntityValueRange _autoLockDelayRange = new DriverEntityValueRange(0, 600, 15);
        /// <summary>
        /// Volume spans only 0 and 1, and the value is written to BeeperEnabled, so it behaves as a
        /// beeper off or on switch.
        /// </summary>
        private readonly DriverEntityValueRange _volumeRange = new DriverEntityValueRange(0, 1, 1);

        // Supported values
        private readonly List<LockEventType> _supportedEventTypes = new List<LockEventType>
        {
            LockEventType.Locked,
            LockEventType.LockedManually,
            LockEventType.LockedFromKeypad,
            LockEventType.LockedRemotely,
            LockEventType.LockedByAutoRelock,
            LockEventType.Unlocked,
            LockEventType.UnlockedManually,
            LockEventType.UnlockedFromKeypad,
            LockEventType.UnlockedRemotely
        };

        /// <summary>
        /// Only these two types are offered because SetSchedule writes, and RefreshAccessCodes
        /// reads back, just the "always" and "temporary" schedule strings.
        /// </summary>
        private readonly List<EntryUserManagementAccessType> _supportedScheduleTypes = new List<EntryUserManagementAccessType>
        {
            EntryUserManagementAccessType.Always,
            EntryUserManagementAccessType.Temporary
        };

        /// <summary>
        /// Throws ArgumentNullException for a null device or api; log and requireLicense may be
        /// null. No notification is sent here, so NotifyInitialState must be called to publish the
        /// first values.
        /// </summary>
        public SchlageLockEntity(
            string controllerId,
            SchlageDevice device,
            SchlageApiClient api,
            Action<string> log,
            Func<string, bool> requireLicense)
            : base(controllerId)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _api = api ?? throw new ArgumentNullException(nameof(api));
            // Null log becomes a discard lambda so later code never needs to check it.
            _log = log ?? (_ => { });
            // Stored as given; CheckLicensed treats null as licensed.
            _requireLicense = requireLicense;

            // Fills every property from the first snapshot so property reads return real values
            // before any poll has run.
            ApplyDeviceState(device);
        }

        /// <summary>
        /// Returns true when no gate was supplied, otherwise whatever the gate returns for this
        /// operation name.
        /// </summary>
        private bool CheckLicensed(string operation)
        {
            if (_requireLicense == null) return true;
            return _requireLicense(operation);
        }

        /// <summary>
        /// Safe wrapper around NotifyPropertyChanged that catches and logs exceptions,
        /// so a single property notification failure doesn't stop the remaining notifications.
        /// </summary>
        private void SafeNotify(string propertyId, DriverEntityValue value)
        {
            try
            {
                // Any exception from the framework is caught below and only logged, so callers
                // such as NotifyAllProperties carry on with the next property.
                NotifyPropertyChanged(propertyId, value);
            }
            catch (Exception ex)
            {
                _log($"[SchlageLock] *** NotifyPropertyChanged FAILED for '{propertyId}': {ex.GetType().Name}: {ex.Message}");
            }
        }

        // =================================================================
        // ONLINE INDICATOR CAPABILITY
        // =================================================================

        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get; set; }

        /// <summary>
        /// Publishes the current online flag as set by ApplyDeviceState.
        /// </summary>
        private void NotifyOnlineIndicatorChanged()
        {
            SafeNotify("onlineIndicator:isOnline", new DriverEntityValue(OnlineIndicatorIsOnline));
        }

        // =================================================================
        // READY INDICATOR CAPABILITY
        // =================================================================

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get; set; }

        /// <summary>
        /// Ready always mirrors online, since ApplyDeviceState sets both from the same value.
        /// </summary>
        private void NotifyReadyIndicatorChanged()
        {
            SafeNotify("readyIndicator:isReady", new DriverEntityValue(ReadyIndicatorIsReady));
        }

        // =================================================================
        // ERRORED INDICATOR CAPABILITY
        // =================================================================

        [EntityProperty(Id = "errorIndicator:errorCodes")]
        public ICollection<ErrorIndicatorDeviceErrorCode> ErrorIndicatorErrorCodes { get; set; }

        /// <summary>
        /// Sends the error list as a collection value; ApplyDeviceState rebuilds the list, which is
        /// empty when the lock is neither jammed nor offline.
        /// </summary>
        private void NotifyErrorCodesChanged()
        {
            SafeNotify("errorIndicator:errorCodes", CreateValueForObjects(ErrorIndicatorErrorCodes));
        }

        // =================================================================
        // LOCK CAPABILITY
        // =================================================================

        [EntityProperty(Id = "lock:state")]
        public LockState? State { get; private set; }

        /// <summary>
        /// Null State means unknown: set for an unrecognised LockState code and after a failed lock
        /// or unlock command.
        /// </summary>
        [EntityProperty(Id = "lock:autoLockEnabled")]
        public bool LockAutoLockEnabled { get; private set; }

        /// <summary>
        /// Linked by RangeProperty to lock:autoLockDelayRange, so clients read the 0 to 600 bounds
        /// from that property.
        /// </summary>
        [EntityProperty(Id = "lock:autoLockDelay", RangeProperty = "lock:autoLockDelayRange")]
        public long LockAutoLockDelay { get; private set; }

        [EntityProperty(Id = "lock:autoLockDelayRange")]
        public DriverEntityValueRange LockAutoLockDelayRange => _autoLockDelayRange;

        /// <summary>
        /// Set by ApplyDeviceState from the reported action type and by successful remote lock or
        /// unlock commands.
        /// </summary>
        [EntityProperty(Id = "lock:lastLockEvent")]
        public LockEvent LockLastLockEvent { get; private set; }

        /// <summary>
        /// A fresh array is returned on each read so no caller can modify _supportedEventTypes.
        /// </summary>
        [EntityProperty(Id = "lock:supportedLastLockEventTypes")]
        public ICollection<LockEventType> LockSupportedLastLockEventTypes => _supportedEventTypes.ToArray();

        [EntityProperty(Id = "lock:volumeLevel", RangeProperty = "lock:volumeLevelRange")]
        public long LockVolumeLevel { get; private set; }

        [EntityProperty(Id = "lock:volumeLevelRange")]
        public DriverEntityValueRange LockVolumeLevelRange => _volumeRange;

        /// <summary>
        /// Constant false, telling clients that PINs do not accept every character.
        /// </summary>
        [EntityProperty(Id = "lock:pinCodeSupportsAllCharacters")]
        public bool LockPinCodeSupportsAllCharacters => false;

        /// <summary>
        /// Command flow: licence check, publish Locking, call the API, then publish Locked with a
        /// LockedRemotely event on success. A refusal or exception clears State and returns
        /// TimedOut. A failed licence check also returns TimedOut but leaves State untouched.
        /// </summary>
        [EntityCommand(Id = "lock:lock")]
        public LockErrorCode Lock()
        {
            _log($"[SchlageLock] Lock command for {_device.DeviceId}");
            // Unlicensed requests return before any state change or notification.
            if (!CheckLicensed("Lock"))
                return LockErrorCode.TimedOut;
            // Locking is published before the blocking API call so clients see the transition
            // while it runs.
            State = LockState.Locking;
            NotifyLockStateChanged();

            try
            {
                // A false return and a thrown exception are handled separately below, but both end
                // in State null and TimedOut.
                var success = _api.LockDevice(_device.DeviceId);
                if (success)
                {
                    // State comes from the command result, not from re-reading the lock; the next
                    // poll overwrites it through ApplyDeviceState.
                    State = LockState.Locked;
                    LockLastLockEvent = new LockEvent(LockEventType.LockedRemotely);
                }
                else
                {
                    // A refused request leaves the real bolt position unknown, so state is cleared
                    // until the next poll sets it, and the command reports the failure.
                    State = null;
                    NotifyLockStateChanged();
                    return LockErrorCode.TimedOut;
                }
            }
            catch (Exception ex)
            {
                // Any exception, whatever its type, is reported to the caller as TimedOut after
                // clearing State.
                _log($"[SchlageLock] Lock command error: {ex.Message}");
                State = null;
                NotifyLockStateChanged();
                return LockErrorCode.TimedOut;
            }

            // On success the state and the last event are published only here, after the try
            // block, so both reach clients together.
            NotifyLockStateChanged();
            NotifyLastLockEventChanged();
            return LockErrorCode.None;
        }

        /// <summary>
        /// Mirrors Lock: licence check, Unlocking, API call, then Unlocked with an UnlockedRemotely
        /// event, or State null and TimedOut on refusal or error.
        /// </summary>
        [EntityCommand(Id = "lock:unlock")]
        public LockErrorCode LockUnlock()
        {
            _log($"[SchlageLock] Unlock command for {_device.DeviceId}");
            // Unlicensed unlock returns TimedOut with State untouched.
            if (!CheckLicensed("Unlock"))
                return LockErrorCode.TimedOut;
            // Unlocking is published before the API call, as Lock does with Locking.
            State = LockState.Unlocking;
            NotifyLockStateChanged();

            try
            {
                // A false result and an exception both clear State and return TimedOut.
                var success = _api.UnlockDevice(_device.DeviceId);
                if (success)
                {
                    // Set from the command result; the next poll may replace it with the lock's
                    // reported state.
                    State = LockState.Unlocked;
                    LockLastLockEvent = new LockEvent(LockEventType.UnlockedRemotely);
                }
                else
                {
                    // State is cleared and the failure reported as in Lock.
                    State = null;
                    NotifyLockStateChanged();
                    return LockErrorCode.TimedOut;
                }
            }
            catch (Exception ex)
            {
                // As in Lock, every exception type maps to TimedOut after State is cleared.
                _log($"[SchlageLock] Unlock command error: {ex.Message}");
                State = null;
                NotifyLockStateChanged();
                return LockErrorCode.TimedOut;
            }

            // Success publishes state and last event together after the try block.
            NotifyLockStateChanged();
            NotifyLastLockEventChanged();
            return LockErrorCode.None;
        }

        /// <summary>
        /// Auto-lock has no separate on/off attribute here; it is encoded in AutoLockTime, where 0
        /// means off. Enabling keeps the current delay if it is above zero, otherwise it sends 30.
        /// For example, a delay of 0 becomes 30 seconds, while a delay of 45 stays at 45.
        /// </summary>
        [EntityCommand(Id = "lock:setAutoLock")]
        public LockErrorCode LockSetAutoLock(bool enable)
        {
            _log($"[SchlageLock] SetAutoLock({enable}) for {_device.DeviceId}");
            if (!CheckLicensed("SetAutoLock"))
                return LockErrorCode.TimedOut;
            // Disabling writes AutoLockTime 0 and also resets the local delay to 0.
            if (!enable)
            {
                var request = new SchlageDeviceUpdateRequest
                {
                    Attributes = new SchlageDeviceUpdateAttributes
                    {
                        AutoLockTime = 0
                    }
                };
                // Local properties change after this call returns; its boolean result is not read.
                _api.UpdateDeviceAttributes(_device.DeviceId, request);
                LockAutoLockEnabled = false;
                LockAutoLockDelay = 0;
            }
            else
            {
                // Enable auto-lock with current delay, or default 30 seconds
                var delaySecs = LockAutoLockDelay > 0 ? (int)LockAutoLockDelay : 30;
                // delaySecs is at least 1 here: either the positive current delay or 30.
                var request = new SchlageDeviceUpdateRequest
                {
                    Attributes = new SchlageDeviceUpdateAttributes
                    {
                        AutoLockTime = delaySecs
                    }
                };
                // Enabled is set to true and the sent delay is stored, so the next poll should
                // report the same AutoLockTime.
                _api.UpdateDeviceAttributes(_device.DeviceId, request);
                LockAutoLockEnabled = true;
                LockAutoLockDelay = delaySecs;
            }

            // Both properties are notified because both branches change both values.
            NotifyAutoLockEnabledChanged();
            NotifyAutoLockDelayChanged();
            return LockErrorCode.None;
        }

        /// <summary>
        /// The delay is sent as AutoLockTime, cast to int. Enabled is derived from it, so setting 0
        /// also turns auto-lock off. For example, 90 gives enabled true with delay 90, and 0 gives
        /// enabled false with delay 0.
        /// </summary>
        [EntityCommand(Id = "lock:setAutoLockDelay")]
        public LockErrorCode LockSetAutoLockDelay([EntityParameter(RangeProperty = "lock:autoLockDelayRange", Units = "Seconds")] long delay)
        {
            _log($"[SchlageLock] SetAutoLockDelay({delay}) for {_device.DeviceId}");
            if (!CheckLicensed("SetAutoLockDelay"))
                return LockErrorCode.TimedOut;
            var request = new SchlageDeviceUpdateRequest
            {
                Attributes = new SchlageDeviceUpdateAttributes
                {
                    AutoLockTime = (int)delay
                }
            };
            // The local delay and enabled flag are updated after this call, regardless of its
            // return value.
            _api.UpdateDeviceAttributes(_device.DeviceId, request);
            LockAutoLockDelay = delay;
            LockAutoLockEnabled = delay > 0;

            NotifyAutoLockDelayChanged();
            NotifyAutoLockEnabledChanged();
            return LockErrorCode.None;
        }

        /// <summary>
        /// The level is written to the lock's BeeperEnabled attribute as an int. With the 0 to 1
        /// range, 0 turns the beeper off and 1 turns it on; ApplyDeviceState reads the same
        /// attribute back into LockVolumeLevel.
        /// </summary>
        [EntityCommand(Id = "lock:setVolumeLevel")]
        public LockErrorCode LockSetVolumeLevel([EntityParameter(RangeProperty = "lock:volumeLevelRange")] long level)
        {
            _log($"[SchlageLock] SetVolumeLevel({level}) for {_device.DeviceId}");
            if (!CheckLicensed("SetVolumeLevel"))
                return LockErrorCode.TimedOut;
            var request = new SchlageDeviceUpdateRequest
            {
                Attributes = new SchlageDeviceUpdateAttributes
                {
                    BeeperEnabled = (int)level
                }
            };
            // The stored level is updated after the call returns and is then published.
            _api.UpdateDeviceAttributes(_device.DeviceId, request);
            LockVolumeLevel = level;

            NotifyVolumeLevelChanged();
            return LockErrorCode.None;
        }

        /// <summary>
        /// CreateValueForObject is used because State is a nullable enum and may be null for an
        /// unknown state.
        /// </summary>
        private void NotifyLockStateChanged()
        {
            SafeNotify("lock:state", CreateValueForObject(State));
        }

        /// <summary>
        /// Publishes the event object built either by a command or by MapLockEvent.
        /// </summary>
        private void NotifyLastLockEventChanged()
        {
            SafeNotify("lock:lastLockEvent", CreateValueForObject(LockLastLockEvent));
        }

        private void NotifyAutoLockEnabledChanged()
        {
            SafeNotify("lock:autoLockEnabled", new DriverEntityValue(LockAutoLockEnabled));
        }

        /// <summary>
        /// Publishes the delay in seconds, where 0 matches a disabled auto-lock.
        /// </summary>
        private void NotifyAutoLockDelayChanged()
        {
            SafeNotify("lock:autoLockDelay", new DriverEntityValue(LockAutoLockDelay));
        }

        private void NotifyVolumeLevelChanged()
        {
            SafeNotify("lock:volumeLevel", new DriverEntityValue(LockVolumeLevel));
        }

        // =================================================================
        // BATTERY INFORMATION CAPABILITY
        // =================================================================

        [EntityProperty(Id = "batteryInformation:level", Units = "Percentage")]
        public long BatteryInformationLevel { get; set; }

        [EntityProperty(Id = "batteryInformation:state")]
        public BatteryInformationBatteryState BatteryInformationState { get; set; }

        [EntityProperty(Id = "batteryInformation:batterySize")]
        public BatteryInformationBatterySize BatteryInformationBatterySize { get; set; }

        [EntityProperty(Id = "batteryInformation:batteryCount")]
        public long BatteryInformationBatteryCount { get; set; }

        [EntityProperty(Id = "batteryInformation:isCharging")]
        public bool BatteryInformationIsCharging { get; set; }

        /// <summary>
        /// Level and state are published separately but always come from the same parsed value.
        /// </summary>
        private void NotifyBatteryLevelChanged()
        {
            SafeNotify("batteryInformation:level", new DriverEntityValue(BatteryInformationLevel));
        }

        /// <summary>
        /// The state is derived from the level by MapBatteryState, not read from the device.
        /// </summary>
        private void NotifyBatteryStateChanged()
        {
            SafeNotify("batteryInformation:state", CreateValueForObject(BatteryInformationState));
        }

        // =================================================================
        // DEVICE INFORMATION CAPABILITY
        // =================================================================

        [EntityProperty(Id = "deviceInformation:manufacturer")]
        public string DeviceInformationManufacturer { get; set; }

        /// <summary>
        /// Taken from the reported model name, or mapped from the device type id by MapModelName.
        /// </summary>
        [EntityProperty(Id = "deviceInformation:model")]
        public string DeviceInformationModel { get; set; }

        /// <summary>
        /// Falls back to DeviceId when no serial number is reported.
        /// </summary>
        [EntityProperty(Id = "deviceInformation:serialNumber")]
        public string DeviceInformationSerialNumber { get; set; }

        [EntityProperty(Id = "deviceInformation:firmwareVersion")]
        public string DeviceInformationFirmwareVersion { get; set; }

        /// <summary>
        /// Informational name/value strings built by ApplyDeviceState; NotifyAllProperties converts
        /// them to a nested map.
        /// </summary>
        [EntityProperty(Id = "deviceInformation:systemComponentVersions")]
        public IDictionary<string, string> DeviceInformationSystemComponentVersions { get; set; }

        // =================================================================
        // DEVICE NAME CAPABILITY
        // =================================================================

        [EntityProperty(Id = "deviceName:name")]
        public string DeviceNameName { get; set; }

        /// <summary>
        /// Returns nothing, so failures reach clients only through the log. Blank names and
        /// unlicensed calls are dropped silently. The property changes only when the API reports
        /// success.
        /// </summary>
        [EntityCommand(Id = "deviceName:setName")]
        public void DeviceNameSetName(string name)
        {
            // A null name is logged as "(null)" so the message still shows the call.
            _log($"[SchlageLock] SetName({name ?? "(null)"}) for {_device.DeviceId}");
            if (!CheckLicensed("SetName"))
                return;
            // Null, empty or whitespace-only names are ignored before any API call.
            if (string.IsNullOrWhiteSpace(name))
                return;
            try
            {
                // An exception is logged below and the name stays as it was.
                var success = _api.SetDeviceName(_device.DeviceId, name);
                if (success)
                {
                    // Only the changed name is published here, not the full property set.
                    DeviceNameName = name;
                    SafeNotify("deviceName:name", new DriverEntityValue(DeviceNameName));
                }
            }
            catch (Exception ex)
            {
                _log($"[SchlageLock] SetName error: {ex.Message}");
            }
        }

        // =================================================================
        // ENTRY USER MANAGEMENT CAPABILITY
        // =================================================================

        [EntityProperty(Id = "entryUserManagement:pinRange")]
        public DriverEntityValueRange EntryUserManagementPinRange => _pinRange;

        /// <summary>
        /// Constant from MaxUsers.
        /// </summary>
        [EntityProperty(Id = "entryUserManagement:maxNumberOfUsers")]
        public long EntryUserManagementMaxNumberOfUsers => MaxUsers;

        [EntityProperty(Id = "entryUserManagement:users")]
        public ICollection<EntryUserManagementUser> EntryUserManagementUsers
        {
            // Returns an array copy taken under the lock, so a caller iterating it is not affected
            // when RefreshAccessCodes clears and refills the dictionary.
            get { lock (_userLock) { return _users.Values.ToArray(); } }
        }

        /// <summary>
        /// Fresh array per read, listing Always and Temporary.
        /// </summary>
        [EntityProperty(Id = "entryUserManagement:supportedScheduleAccessTypes")]
        public ICollection<EntryUserManagementAccessType> EntryUserManagementSupportedScheduleAccessTypes => _supportedScheduleTypes.ToArray();

        /// <summary>
        /// The lock, not this driver, assigns the new code's id. The method creates the code
        /// remotely, re-reads all codes, and returns the id that was not there before. Any failure
        /// along the way returns a null id with Other.
        /// </summary>
        [EntityCommand(Id = "entryUserManagement:addUser")]
        public EntryUserManagementAddUserResult EntryUserManagementAddUser(
            [EntityParameter(OptionalFeature = true)] string name,
            [EntityParameter(RangeProperty = "entryUserManagement:pinRange")] string pin,
            [EntityParameter(OptionalFeature = true, OptionalParameter = true)] EntryUserManagementSchedule schedule,
            [EntityParameter(OptionalFeature = true)] bool? enabled)
        {
            // Only the name is logged; the PIN is not written to the log.
            _log($"[SchlageLock] AddUser(name={name ?? "(null)"}) for {_device.DeviceId}");
            // Unlicensed adds return Other with no API call.
            if (!CheckLicensed("AddUser"))
                return new EntryUserManagementAddUserResult(null, EntryUserManagementErrorCode.Other);

            try
            {
                // A missing name is sent as "User". Disabled is true only when enabled is
                // explicitly false, so null enables the code. The length is taken from the PIN,
                // for example "1234" gives 4, and is null for a null or empty PIN.
                var request = new SchlageAccessCodeRequest
                {
                    AccessCode = pin,
                    FriendlyName = name ?? "User",
                    Notification = true,
                    Disabled = enabled.HasValue && !enabled.Value,
                    AccessCodeLength = string.IsNullOrEmpty(pin) ? (int?)null : pin.Length
                };
                // A null schedule, or any type other than Temporary, is sent as an "always" code
                // with zero activation and expiration seconds.
                SetSchedule(request, schedule);

                // False means the lock refused the code; the registry has not been touched at that
                // point.
                var success = _api.CreateAccessCode(_device.DeviceId, request);
                if (!success)
                    return new EntryUserManagementAddUserResult(null, EntryUserManagementErrorCode.Other);

                // Snapshot the locally known access codes before refreshing from the lock.
                // Afterward, the added code is whichever NEW id the lock reports. This ties
                // the registry to the actual created code rather than to the dictionary's
                // insertion rank.
                HashSet<string> existingUserIds;
                // If RefreshAccessCodes fails it swallows the error and leaves _users unchanged,
                // so no id is new and the add reports an error below.
                lock (_userLock)
                {
                    // The snapshot is copied under the lock so the comparison after the refresh
                    // sees the exact earlier key set.
                    existingUserIds = new HashSet<string>(_users.Keys);
                }

                // Refresh access codes from the lock to get the new one
                RefreshAccessCodes();

                // Find the access code that's new relative to the snapshot.
                string newUserId = null;
                // If more than one id is new, for example because a code was added elsewhere at
                // the same time, the first one found in dictionary enumeration is returned.
                lock (_userLock)
                {
                    foreach (var kvp in _users)
                    {
                        if (!existingUserIds.Contains(kvp.Key))
                        {
                            newUserId = kvp.Key;
                            break;
                        }
                    }
                }

                // Without a new code from the lock there is no id the lock knows to return.
                if (newUserId == null)
                    return new EntryUserManagementAddUserResult(null, EntryUserManagementErrorCode.Other);

                // The whole list is republished rather than a single insert, because the refresh
                // may have changed any entry. This call is made directly, not through SafeNotify,
                // so an exception here is caught below and the add returns Other.
                NotifyPropertyChanged("entryUserManagement:users", CreateValueForObjects(EntryUserManagementUsers));
                // Returns the lock's id for the new code, which is the key later passed to remove
                // and modify.
                return new EntryUserManagementAddUserResult(newUserId, EntryUserManagementErrorCode.None);
            }
            catch (Exception ex)
            {
                _log($"[SchlageLock] AddUser error: {ex.Message}");
                return new EntryUserManagementAddUserResult(null, EntryUserManagementErrorCode.Other);
            }
        }

        /// <summary>
        /// Deletes on the lock first, and a false result is reported as UserNotFound. The local
        /// entry, if any, is then removed and published as a single deletion. An id the lock
        /// deleted but the registry lacks returns None with no notification.
        /// </summary>
        [EntityCommand(Id = "entryUserManagement:removeUser")]
        public EntryUserManagementErrorCode EntryUserManagementRemoveUser(string userId)
        {
            _log($"[SchlageLock] RemoveUser({userId}) for {_device.DeviceId}");
            // Unlicensed removals return Other without calling the API.
            if (!CheckLicensed("RemoveUser"))
                return EntryUserManagementErrorCode.Other;

            try
            {
                // The registry is only changed after the lock confirms the deletion.
                var success = _api.DeleteAccessCode(_device.DeviceId, userId);
                if (!success)
                    return EntryUserManagementErrorCode.UserNotFound;

                lock (_userLock)
                {
                    // The delta is sent only when the entry was known locally, so the published
                    // list never shrinks for an id it did not hold.
                    if (_users.ContainsKey(userId))
                    {
                        // Capture the pre-removal index BEFORE mutating the dictionary —
                        // otherwise userId is no longer in Keys and IndexOf returns -1.
                        var removedIndex = _users.Keys.ToList().IndexOf(userId);
                        // Removal happens only after removedIndex has been computed.
                        _users.Remove(userId);
                        // The index follows the same enumeration order as
                        // EntryUserManagementUsers. For example, with keys a, b and c, removing b
                        // sends a deletion at index 1.
                        NotifyPropertyChanged(
                            "entryUserManagement:users",
                            DriverEntityValueUpdate.Create(DriverEntityValueUpdate.CreateDeletion(removedIndex)));
                    }
                }

                // None is returned even when the id was missing locally, as long as the lock
                // accepted the delete.
                return EntryUserManagementErrorCode.None;
            }
            catch (Exception ex)
            {
                // Exceptions are reported as Other, not UserNotFound.
                _log($"[SchlageLock] RemoveUser error: {ex.Message}");
                return EntryUserManagementErrorCode.Other;
            }
        }

        /// <summary>
        /// Runs entirely under _userLock, including the API call, so RefreshAccessCodes and the
        /// other user commands wait until it finishes. Ids unknown to the registry return
        /// UserNotFound without contacting the lock.
        /// </summary>
        [EntityCommand(Id = "entryUserManagement:modifyUser")]
        public EntryUserManagementErrorCode EntryUserManagementModifyUser(
            string userId,
            [EntityParameter(OptionalFeature = true, OptionalParameter = true)] string name,
            [EntityParameter(RangeProperty = "entryUserManagement:pinRange", OptionalParameter = true)] string pin,
            [EntityParameter(OptionalFeature = true, OptionalParameter = true)] EntryUserManagementSchedule schedule,
            [EntityParameter(OptionalFeature = true, OptionalParameter = true)] bool? enabled)
        {
            _log($"[SchlageLock] ModifyUser({userId}) for {_device.DeviceId}");
            // Unlicensed modifies return Other before the registry is read.
            if (!CheckLicensed("ModifyUser"))
                return EntryUserManagementErrorCode.Other;

            lock (_userLock)
            {
                // Only ids already in the registry can be modified, so a code added on the lock
                // must first be loaded by RefreshAccessCodes.
                if (!_users.TryGetValue(userId, out var user))
                    return EntryUserManagementErrorCode.UserNotFound;

                // An empty name or PIN, or a null schedule or enabled, leaves that field as it
                // was. The whole code is sent to the lock, and the registry changes only once the
                // lock has taken it.
                var request = new SchlageAccessCodeRequest
                {
                    AccessCode = string.IsNullOrEmpty(pin) ? user.Pin : pin,
                    FriendlyName = string.IsNullOrEmpty(name) ? user.Name : name,
                    Notification = true,
                    Disabled = !(enabled ?? user.Enabled ?? true)
                };
                // The length follows whichever PIN is actually sent, for example a kept stored
                // "123456" gives 6. The Disabled value above falls back the same way: enabled null
                // with a stored Enabled of false sends Disabled true, and both null sends false.
                request.AccessCodeLength = request.AccessCode?.Length;
                // A null schedule resends the stored one; if that is also null, SetSchedule sends
                // "always".
                SetSchedule(request, schedule ?? user.Schedule);
                try
                {
                    // A refusal returns Other and leaves the registry entry exactly as it was.
                    if (!_api.UpdateAccessCode(_device.DeviceId, userId, request))
                        return EntryUserManagementErrorCode.Other;
                }
                catch (Exception ex)
                {
                    // Exceptions also leave the entry unchanged and return Other.
                    _log($"[SchlageLock] ModifyUser error: {ex.Message}");
                    return EntryUserManagementErrorCode.Other;
                }

                // Only the supplied fields are copied into the entry, matching the fallback rule
                // used to build the request.
                if (!string.IsNullOrEmpty(name))
                    user.Name = name;
                if (!string.IsNullOrEmpty(pin))
                    user.Pin = pin;
                if (schedule != null)
                    user.Schedule = schedule;
                if (enabled.HasValue)
                    user.Enabled = enabled;

                // The entry is modified in place, so its index, taken in the same enumeration
                // order as the users property, is unchanged.
                var index = _users.Keys.ToList().IndexOf(userId);
                // Sent as a single-element replacement at that index rather than a full list.
                NotifyPropertyChanged(
                    "entryUserManagement:users",
                    DriverEntityValueUpdate.Create(DriverEntityValueUpdate.Create(index, CreateValueForObject(user))));
            }

            return EntryUserManagementErrorCode.None;
        }

        // =================================================================
        // PUBLIC METHODS FOR POLL LOOP
        // =================================================================

        internal void UpdateFromPoll(SchlageDevice device)
        {
            // A null snapshot is ignored and the previous device and properties are kept.
            if (device == null) return;
            // The snapshot is replaced before applying, so later commands use its DeviceId.
            _device = device;
            // NotifyAllProperties then publishes every property on each poll, not just those whose
            // values moved.
            ApplyDeviceState(device);

            // Notify all changed properties
            NotifyAllProperties();
        }

        /// <summary>
        /// Publishes the values set by the constructor's ApplyDeviceState, using the same full set
        /// as each poll.
        /// </summary>
        internal void NotifyInitialState()
        {
            NotifyAllProperties();
        }

        /// <summary>
        /// Sets properties only and sends no notifications; callers publish afterwards. Every
        /// property derived from attributes is recomputed on each call, so poll data replaces any
        /// value a command set.
        /// </summary>
        private void ApplyDeviceState(SchlageDevice device)
        {
            // With no attributes nothing is changed, so all properties keep their previous values.
            if (device.Attributes == null) return;
            var a = device.Attributes;

            // Lock state
            switch (a.LockState)
            {
                // Code mapping: 0 is Unlocked, 1 is Locked, 2 is Jammed, and any other value
                // leaves State null.
                case 0: State = LockState.Unlocked; break;
                case 1: State = LockState.Locked; break;
                case 2: State = LockState.Jammed; break;
                default: State = null; break;
            }

            // Lock event
            if (a.LockStateMetadata != null && !string.IsNullOrEmpty(a.LockStateMetadata.ActionType))
            {
                // A non-empty action type selects the event kind through MapLockEvent.
                LockLastLockEvent = MapLockEvent(a.LockState, a.LockStateMetadata.ActionType);
            }
            else
            {
                // Without metadata only LockState 1 gives Locked; every other code, including 2
                // for jammed, gives Unlocked.
                LockLastLockEvent = a.LockState == 1
                    ? new LockEvent(LockEventType.Locked)
                    : new LockEvent(LockEventType.Unlocked);
            }

            // Auto-lock
            LockAutoLockDelay = a.AutoLockTime;
            // Enabled is derived from the delay, so a reported 0 means disabled with a delay of 0.
            LockAutoLockEnabled = a.AutoLockTime > 0;

            // Volume
            LockVolumeLevel = a.BeeperEnabled;

            // Battery
            var batteryLevel = ParseBatteryLevel(a.BatteryLevel);
            // For example "80%" parses to 80, "good" to 75, and an empty or unrecognised value to
            // 0.
            BatteryInformationLevel = batteryLevel;
            // The state comes from the parsed level, e.g. "low" parses to 15, which counts as Low.
            BatteryInformationState = MapBatteryState(batteryLevel);
            // Size, count and charging are fixed values, not read from the attributes.
            BatteryInformationBatterySize = BatteryInformationBatterySize.Aa; // Schlage locks use AA
            BatteryInformationBatteryCount = 4; // Most locks use 4 AAs
            BatteryInformationIsCharging = false;

            // Device info
            DeviceInformationManufacturer = "Schlage";
            // A non-empty reported model name takes precedence over the type-id table.
            DeviceInformationModel = MapModelName(device.ModelName, device.DeviceTypeId);
            // The serial number falls back to DeviceId so the property is not null when the lock
            // reports no serial.
            DeviceInformationSerialNumber = device.SerialNumber ?? device.DeviceId;
            // A missing firmware version is shown as "Unknown".
            DeviceInformationFirmwareVersion = a.MainFirmwareVersion ?? "Unknown";

            // Null becomes an empty string, which NotifyAllProperties also guards against.
            DeviceNameName = device.Name ?? string.Empty;

            // Rebuilt on every apply, so entries never carry over from an earlier snapshot.
            var components = new Dictionary<string, string>();
            // The WiFi entry is added only when a version is reported; the other four entries are
            // always present.
            if (!string.IsNullOrEmpty(a.WiFiFirmwareVersion))
                components["WiFi Firmware"] = a.WiFiFirmwareVersion;
            components["Battery Level"] = $"{BatteryInformationLevel}%";
            components["Battery State"] = BatteryInformationState.ToString();
            // For example, a delay of 30 with auto-lock on shows "Enabled (30s)".
            components["Auto-Lock"] = LockAutoLockEnabled ? $"Enabled ({LockAutoLockDelay}s)" : "Disabled";
            components["Beeper"] = LockVolumeLevel > 0 ? "On" : "Off";
            DeviceInformationSystemComponentVersions = components;

            // Online/Ready
            // Connected reflects the lock's WiFi gateway link only. The Encode's Bluetooth
            // radio (which is what actually unlocks) goes into low-power mode and the cloud
            // doesn't see it as a separate signal, so a Bluetooth-only Encode reports
            // connected=false even when it responds normally to lock/unlock commands.
            // Fall back to "we can read or write state" so the Head UI doesn't show the
            // device as offline when it's actually functional.
            var online = a.Connected
                      || !string.IsNullOrEmpty(a.MainFirmwareVersion)
                      || a.LockState >= 0;
            // For example, Connected false with LockState 1 still counts as online. Only a
            // disconnected lock with no firmware version and a negative LockState is offline.
            // Ready uses the same value.
            OnlineIndicatorIsOnline = online;
            ReadyIndicatorIsReady = online;

            // Error codes
            var errors = new List<ErrorIndicatorDeviceErrorCode>();
            // The jammed error follows State, so it appears only for LockState 2.
            if (State == LockState.Jammed)
                errors.Add(new ErrorIndicatorDeviceErrorCode("JAMMED", "Lock mechanism is jammed", ErrorIndicatorDeviceErrorCodeSeverity.Error));
            // Offline is a warning, and it can appear together with the jammed error.
            if (!online)
                errors.Add(new ErrorIndicatorDeviceErrorCode("OFFLINE", "Lock is not connected to WiFi", ErrorIndicatorDeviceErrorCodeSeverity.Warning));
            // A new list replaces the old one on every apply, and it is empty when neither
            // condition holds.
            ErrorIndicatorErrorCodes = errors;
        }

        /// <summary>
        /// Publishes every property, including the constant ranges and flags, each through
        /// SafeNotify so one failure does not stop the rest. Users are sent as a full snapshot, not
        /// as deltas. The indicators are sent last, after all the data they summarise.
        /// </summary>
        private void NotifyAllProperties()
        {
            NotifyLockStateChanged();
            NotifyLastLockEventChanged();
            NotifyAutoLockEnabledChanged();
            NotifyAutoLockDelayChanged();
            SafeNotify("lock:autoLockDelayRange", new DriverEntityValue(LockAutoLockDelayRange));
            NotifyVolumeLevelChanged();
            SafeNotify("lock:volumeLevelRange", new DriverEntityValue(LockVolumeLevelRange));
            SafeNotify("lock:supportedLastLockEventTypes", CreateValueForObjects(LockSupportedLastLockEventTypes));
            SafeNotify("lock:pinCodeSupportsAllCharacters", new DriverEntityValue(LockPinCodeSupportsAllCharacters));

            NotifyBatteryLevelChanged();
            NotifyBatteryStateChanged();
            SafeNotify("batteryInformation:batterySize", CreateValueForObject(BatteryInformationBatterySize));
            SafeNotify("batteryInformation:batteryCount", new DriverEntityValue(BatteryInformationBatteryCount));
            SafeNotify("batteryInformation:isCharging", new DriverEntityValue(BatteryInformationIsCharging));

            SafeNotify("deviceInformation:manufacturer", new DriverEntityValue(DeviceInformationManufacturer));
            SafeNotify("deviceInformation:model", new DriverEntityValue(DeviceInformationModel));
            SafeNotify("deviceInformation:serialNumber", new DriverEntityValue(DeviceInformationSerialNumber));
            SafeNotify("deviceInformation:firmwareVersion", new DriverEntityValue(DeviceInformationFirmwareVersion));
            SafeNotify("deviceName:name", new DriverEntityValue(DeviceNameName ?? string.Empty));

            // Skipped when null or empty, so clients keep whatever component map they already had.
            if (DeviceInformationSystemComponentVersions != null && DeviceInformationSystemComponentVersions.Count > 0)
            {
                // Each string is wrapped in its own DriverEntityValue to build a nested map value.
                var componentValues = new Dictionary<string, DriverEntityValue>();
                foreach (var kvp in DeviceInformationSystemComponentVersions)
                    componentValues[kvp.Key] = new DriverEntityValue(kvp.Value);
                SafeNotify("deviceInformation:systemComponentVersions",
                    new DriverEntityValue(componentValues));
            }

            SafeNotify("entryUserManagement:pinRange", new DriverEntityValue(EntryUserManagementPinRange));
            SafeNotify("entryUserManagement:maxNumberOfUsers", new DriverEntityValue(EntryUserManagementMaxNumberOfUsers));
            SafeNotify("entryUserManagement:supportedScheduleAccessTypes", CreateValueForObjects(EntryUserManagementSupportedScheduleAccessTypes));
            // Reads the users through the locked getter, so the list is a consistent snapshot.
            SafeNotify("entryUserManagement:users", CreateValueForObjects(EntryUserManagementUsers));

            NotifyOnlineIndicatorChanged();
            NotifyReadyIndicatorChanged();
            NotifyErrorCodesChanged();
        }

        /// <summary>
        /// Case-insensitive mapping of an action type and a lock state code to an event. Only state
        /// 1 counts as locked; any other code gives the unlocked variant, except for auto-relock,
        /// which always gives LockedByAutoRelock. For example ("Keypad", 0) gives
        /// UnlockedFromKeypad, and ("unknown", 1) gives Locked.
        /// </summary>
        private static LockEvent MapLockEvent(int lockState, string actionType)
        {
            // Null is treated as empty, which falls to the default branch.
            if (actionType == null) actionType = "";
            switch (actionType.ToLowerInvariant())
            {
                case "thumbturn":
                    return lockState == 1 ? new LockEvent(LockEventType.LockedManually) : new LockEvent(LockEventType.UnlockedManually);
                case "keypad":
                case "accesscode":
                    return lockState == 1 ? new LockEvent(LockEventType.LockedFromKeypad) : new LockEvent(LockEventType.UnlockedFromKeypad);
                case "mobile":
                case "remotely":
                    return lockState == 1 ? new LockEvent(LockEventType.LockedRemotely) : new LockEvent(LockEventType.UnlockedRemotely);
                case "autorelock":
                case "auto-relock":
                    return new LockEvent(LockEventType.LockedByAutoRelock);
                default:
                    return lockState == 1 ? new LockEvent(LockEventType.Locked) : new LockEvent(LockEventType.Unlocked);
            }
        }

        /// <summary>
        /// Numeric text, with an optional percent sign, is clamped to 0 through 100; otherwise a
        /// few named levels are accepted. For example " 42% " gives 42, "120" gives 100, "-5" gives
        /// 0, "critical" gives 5, and unknown words give 0.
        /// </summary>
        private static long ParseBatteryLevel(string batteryLevel)
        {
            if (string.IsNullOrEmpty(batteryLevel)) return 0;
            // The percent sign is removed before parsing so "80%" is read as 80.
            if (long.TryParse(batteryLevel.Trim().Replace("%", ""), out var numericLevel))
                return Math.Max(0, Math.Min(100, numericLevel));

            // Named levels are matched without regard to case or surrounding spaces.
            switch (batteryLevel.ToLowerInvariant().Trim())
            {
                case "full": return 100;
                case "good": return 75;
                case "low": return 15;
                case "critical": return 5;
                default: return 0;
            }
        }

        /// <summary>
        /// Thresholds: above 15 is Good, 6 to 15 is Low, 1 to 5 is Critical, and 0 is Unknown. For
        /// example 15 maps to Low, 5 to Critical, and an unparsed level of 0 to Unknown.
        /// </summary>
        private static BatteryInformationBatteryState MapBatteryState(long level)
        {
            if (level > 15) return BatteryInformationBatteryState.Good;
            if (level > 5) return BatteryInformationBatteryState.Low;
            if (level > 0) return BatteryInformationBatteryState.Critical;
            return BatteryInformationBatteryState.Unknown;
        }

        /// <summary>
        /// A reported name always wins, a missing type id gives a generic name, and known type ids
        /// are matched case-insensitively. Any other id is placed in parentheses, for example "xyz"
        /// gives "Schlage Lock (xyz)".
        /// </summary>
        private static string MapModelName(string modelName, string deviceTypeId)
        {
            if (!string.IsNullOrEmpty(modelName)) return modelName;
            if (string.IsNullOrEmpty(deviceTypeId)) return "Schlage Lock";

            switch (deviceTypeId.ToLowerInvariant())
            {
                case "be489": return "Schlage Encode Smart WiFi Deadbolt";
                case "be499": return "Schlage Encode Plus Smart WiFi Deadbolt";
                case "fe789": return "Schlage Encode Smart WiFi Lever";
                case "be479": return "Schlage Sense Smart Deadbolt";
                case "be459": return "Schlage Connect Smart Deadbolt";
                default: return $"Schlage Lock ({deviceTypeId})";
            }
        }

        /// <summary>
        /// Sets a code's schedule in the form RefreshAccessCodes reads back: a temporary
        /// schedule's validity period holds the activation and expiration seconds.
        /// </summary>
        private static void SetSchedule(SchlageAccessCodeRequest request, EntryUserManagementSchedule schedule)
        {
            // Only a non-null Temporary schedule is sent as temporary; everything else is sent as
            // "always" with zero activation and expiration seconds. Start and End must be integer
            // seconds in text form, for example "3600" and "7200" become 3600 and 7200, the same
            // strings RefreshAccessCodes produces with ToString.
            bool temporary = schedule != null && schedule.AccessType == EntryUserManagementAccessType.Temporary;
            request.ScheduleType = temporary ? "temporary" : "always";
            request.ActivationSecs = temporary ? long.Parse(schedule.ValidityPeriod.Start) : 0;
            request.ExpirationSecs = temporary ? long.Parse(schedule.ValidityPeriod.End) : 0;
        }

        /// <summary>
        /// Rebuilds the registry from the lock's current codes. It sends no notifications itself;
        /// AddUser publishes the list afterwards. Errors are logged and swallowed, so callers
        /// cannot tell from the return whether it worked.
        /// </summary>
        internal void RefreshAccessCodes()
        {
            try
            {
                // The fetch runs before the lock is taken, so a failed fetch throws before Clear
                // and leaves the existing registry intact.
                var codes = _api.GetAccessCodes(_device.DeviceId);
                lock (_userLock)
                {
                    // Clear and repopulate. Real lock access-code ids are opaque (seen in the
                    // wild as prefixed shapes like "REMOTE-{uuid}" rather than bare guids), so
                    // filter on non-empty id rather than Guid.TryParse.
                    _users.Clear();
                    // A null codes result throws here after Clear, so the registry can be left
                    // empty; the exception is logged below.
                    foreach (var code in codes)
                    {
                        if (string.IsNullOrEmpty(code.AccessCodeId)) continue;

                        // Parse schedule from scheduleType string + activationSecs/expirationSecs
                        EntryUserManagementSchedule schedule = null;
                        // A missing or unrecognised schedule type leaves the schedule null.
                        if (!string.IsNullOrEmpty(code.ScheduleType))
                        {
                            switch (code.ScheduleType.ToLowerInvariant())
                            {
                                case "always":
                                    schedule = new EntryUserManagementSchedule(
                                        EntryUserManagementAccessType.Always, null, null);
                                    break;
                                case "temporary":
                                    // Seconds are stored as strings in the validity period,
                                    // matching SetSchedule's long.Parse when the code is sent
                                    // back.
                                    schedule = new EntryUserManagementSchedule(
                                        EntryUserManagementAccessType.Temporary, null,
                                        new EntryUserManagementTimeInterval(
                                            code.ActivationSecs.ToString(),
                                            code.ExpirationSecs.ToString()));
                                    break;
                            }
                        }

                        // A missing name becomes "Code", Enabled is the inverse of Disabled, and
                        // the PIN is kept so ModifyUser can resend it when no new PIN is given.
                        var user = new EntryUserManagementUser(
                            code.AccessCodeId,
                            code.FriendlyName ?? "Code",
                            !code.Disabled,
                            schedule) { Pin = code.AccessCode };
                        // The indexer is used, so a repeated id keeps the last entry seen instead
                        // of throwing.
                        _users[code.AccessCodeId] = user;
                    }
                }
                // The count is read after leaving the lock, so a concurrent change may be
                // reflected in it.
                _log($"[SchlageLock] Loaded {_users.Count} access codes for {_device.DeviceId}");
            }
            catch (Exception ex)
            {
                // The error is only logged; a caller such as AddUser then finds no new id.
                _log($"[SchlageLock] RefreshAccessCodes error: {ex.Message}");
            }
        }
    }
}
