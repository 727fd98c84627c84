// Stand-in for the Crestron Home driver SDK's entity attributes: not the real SDK, only the
// members the Schlage driver uses.
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>Publishes a property under a capability id such as "lock:state".</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public string RangeProperty { get; set; }
        public string Units { get; set; }
    }

    /// <summary>Publishes a method as a command under a capability id such as "lock:lock".</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string RangeProperty { get; set; }
        public string Units { get; set; }
        public bool OptionalFeature { get; set; }
        public bool OptionalParameter { get; set; }
    }
}
