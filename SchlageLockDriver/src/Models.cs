/*
 * Data shapes that Json.NET reads from and writes to the Schlage cloud's JSON. SchlageApiClient
 * reads SchlageDevice lists (with nested attributes and lock-state metadata) and SchlageAccessCode
 * lists. It sends SchlageAccessCodeRequest to create or replace codes, and
 * SchlageDeviceUpdateRequest for lock, unlock and rename. On the update types, null members are
 * dropped from the JSON, so each request carries only the fields it sets.
 */
using Newtonsoft.Json;

namespace SchlageLockDriver.Models
{
    /// <summary>
    /// A lock as the Schlage cloud lists it.
    /// </summary>
    internal class SchlageDevice
    {
        [JsonProperty("deviceId")] public string DeviceId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("modelName")] public string ModelName { get; set; }
        /// <summary>
        /// The JSON key keeps its lower-case "t"; the attribute, not the property name, decides the
        /// key.
        /// </summary>
        [JsonProperty("devicetypeId")] public string DeviceTypeId { get; set; }
        [JsonProperty("serialNumber")] public string SerialNumber { get; set; }
        [JsonProperty("attributes")] public SchlageDeviceAttributes Attributes { get; set; }
    }

    internal class SchlageDeviceAttributes
    {
        /// <summary>0 unlocked, 1 locked, 2 jammed.</summary>
        [JsonProperty("lockState")] public int LockState { get; set; }
        [JsonProperty("lockStateMetadata")] public SchlageLockStateMetadata LockStateMetadata { get; set; }
        [JsonProperty("autoLockTime")] public int AutoLockTime { get; set; }
        /// <summary>
        /// A number rather than a bool, matching the int? that SchlageDeviceUpdateAttributes sends
        /// back.
        /// </summary>
        [JsonProperty("beeperEnabled")] public int BeeperEnabled { get; set; }
        /// <summary>A percentage such as "85%", or a word such as "low".</summary>
        [JsonProperty("batteryLevel")] public string BatteryLevel { get; set; }
        [JsonProperty("mainFirmwareVersion")] public string MainFirmwareVersion { get; set; }
        [JsonProperty("wifiFirmwareVersion")] public string WiFiFirmwareVersion { get; set; }
        /// <summary>
        /// Json.NET leaves a missing key at its default, so an answer without "connected" reads as
        /// false.
        /// </summary>
        [JsonProperty("connected")] public bool Connected { get; set; }
    }

    internal class SchlageLockStateMetadata
    {
        /// <summary>What made the last change, e.g. "thumbturn", "keypad" or "remotely".</summary>
        [JsonProperty("actionType")] public string ActionType { get; set; }
    }

    /// <summary>
    /// An access code stored on a lock.
    /// </summary>
    internal class SchlageAccessCode
    {
        /// <summary>
        /// This id is the path segment SchlageApiClient uses to update or delete the code.
        /// </summary>
        [JsonProperty("accesscodeId")] public string AccessCodeId { get; set; }
        [JsonProperty("accessCode")] public string AccessCode { get; set; }
        [JsonProperty("friendlyName")] public string FriendlyName { get; set; }
        [JsonProperty("disabled")] public bool Disabled { get; set; }
        [JsonProperty("scheduleType")] public string ScheduleType { get; set; }
        [JsonProperty("activationSecs")] public long ActivationSecs { get; set; }
        [JsonProperty("expirationSecs")] public long ExpirationSecs { get; set; }
    }

    /// <summary>
    /// A new access code for a lock.
    /// </summary>
    internal class SchlageAccessCodeRequest
    {
        [JsonProperty("accessCode")] public string AccessCode { get; set; }
        [JsonProperty("friendlyName")] public string FriendlyName { get; set; }
        [JsonProperty("disabled")] public bool Disabled { get; set; }
        [JsonProperty("notification")] public bool Notification { get; set; }
        [JsonProperty("scheduleType")] public string ScheduleType { get; set; }
        [JsonProperty("activationSecs")] public long ActivationSecs { get; set; }
        [JsonProperty("expirationSecs")] public long ExpirationSecs { get; set; }
        /// <summary>
        /// Only this member is dropped when null; every other member is always sent, so an unset
        /// Disabled goes out as false.
        /// </summary>
        [JsonProperty("accessCodeLength", NullValueHandling = NullValueHandling.Ignore)] public int? AccessCodeLength { get; set; }
    }

    /// <summary>
    /// A change to a lock; fields left unset are not sent.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class SchlageDeviceUpdateRequest
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("attributes")] public SchlageDeviceUpdateAttributes Attributes { get; set; }
    }

    /// <summary>
    /// SetLockState(id, 1) serializes as {"attributes":{"lockState":1}}, with no name, autoLockTime
    /// or beeperEnabled. SetDeviceName serializes as {"name":"…"} with no attributes.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    internal class SchlageDeviceUpdateAttributes
    {
        [JsonProperty("lockState")] public int? LockState { get; set; }
        [JsonProperty("autoLockTime")] public int? AutoLockTime { get; set; }
        [JsonProperty("beeperEnabled")] public int? BeeperEnabled { get; set; }
    }
}
