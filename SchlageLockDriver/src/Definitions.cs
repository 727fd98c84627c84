namespace SchlageLockDriver.Definitions
{
    /// <summary>
    /// Position of the bolt as the lock capability reports it.
    /// </summary>
    public enum LockState
    {
        Locked,
        Unlocked,
        Locking,
        Unlocking,
        Jammed
    }

    /// <summary>
    /// How the lock last changed state.
    /// </summary>
    public enum LockEventType
    {
        Locked,
        LockedManually,
        LockedFromKeypad,
        LockedRemotely,
        LockedByAutoRelock,
        Unlocked,
        UnlockedManually,
        UnlockedFromKeypad,
        UnlockedRemotely
    }

    /// <summary>
    /// The lock's last state change.
    /// </summary>
    public class LockEvent
    {
        public LockEvent(LockEventType type)
        {
            Type = type;
        }

        public LockEventType Type { get; }
    }

    /// <summary>
    /// Result of a lock command.
    /// </summary>
    public enum LockErrorCode
    {
        None,
        TimedOut
    }

    public enum ErrorIndicatorDeviceErrorCodeSeverity
    {
        Warning,
        Error
    }

    /// <summary>
    /// One error the device reports through the error indicator capability.
    /// </summary>
    public class ErrorIndicatorDeviceErrorCode
    {
        public ErrorIndicatorDeviceErrorCode(string code, string text, ErrorIndicatorDeviceErrorCodeSeverity severity)
        {
            Code = code;
            Text = text;
            Severity = severity;
        }

        public string Code { get; }
        public string Text { get; }
        public ErrorIndicatorDeviceErrorCodeSeverity Severity { get; }
    }

    public enum BatteryInformationBatteryState
    {
        Unknown,
        Good,
        Low,
        Critical
    }

    public enum BatteryInformationBatterySize
    {
        Aa
    }

    public enum EntryUserManagementAccessType
    {
        Always,
        Temporary
    }

    /// <summary>
    /// A start and end time, as the lock reports them.
    /// </summary>
    public class EntryUserManagementTimeInterval
    {
        public EntryUserManagementTimeInterval(string start, string end)
        {
            Start = start;
            End = end;
        }

        public string Start { get; }
        public string End { get; }
    }

    /// <summary>
    /// When an entry user's code works: always, or within a validity period.
    /// </summary>
    public class EntryUserManagementSchedule
    {
        public EntryUserManagementSchedule(EntryUserManagementAccessType accessType,
            EntryUserManagementTimeInterval dailyInterval, EntryUserManagementTimeInterval validityPeriod)
        {
            AccessType = accessType;
            DailyInterval = dailyInterval;
            ValidityPeriod = validityPeriod;
        }

        public EntryUserManagementAccessType AccessType { get; }
        public EntryUserManagementTimeInterval DailyInterval { get; }
        public EntryUserManagementTimeInterval ValidityPeriod { get; }
    }

    /// <summary>
    /// A person with an access code on the lock.
    /// </summary>
    public class EntryUserManagementUser
    {
        public EntryUserManagementUser(string id, string name, bool? enabled, EntryUserManagementSchedule schedule)
        {
            Id = id;
            Name = name;
            Enabled = enabled;
            Schedule = schedule;
        }

        public string Id { get; }
        public string Name { get; set; }
        public bool? Enabled { get; set; }
        public string Pin { get; set; }
        public EntryUserManagementSchedule Schedule { get; set; }
    }

    public enum EntryUserManagementErrorCode
    {
        None,
        Other,
        UserNotFound
    }

    /// <summary>
    /// Result of adding an entry user: the new user's id, or an error.
    /// </summary>
    public class EntryUserManagementAddUserResult
    {
        public EntryUserManagementAddUserResult(string userId, EntryUserManagementErrorCode error)
        {
            UserId = userId;
            Error = error;
        }

        public string UserId { get; }
        public EntryUserManagementErrorCode Error { get; }
    }

    public enum DeviceUxCategory
    {
        Lock
    }

    /// <summary>
    /// A device the platform entity manages, as listed in platform:managedDevices.
    /// </summary>
    public class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory category, string name, string manufacturer, string model, string serialNumber)
        {
            Category = category;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        public DeviceUxCategory Category { get; }
        public string Name { get; }
        public string Manufacturer { get; }
        public string Model { get; }
        public string SerialNumber { get; }
    }
}
