// Stand-in for the Crestron Home driver SDK's entity values: not the real SDK, only the members
// the Schlage driver and the host stand-in use.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// A value exchanged between a driver and its host: text, flag, number, range, entries, or any
    /// object the driver publishes. The host reads it as JSON through <see cref="ToString"/>.
    /// </summary>
    public struct DriverEntityValue
    {
        private static readonly JsonSerializerSettings RenderSettings =
            new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        private readonly object _value;

        public DriverEntityValue(string value) { _value = value; }
        public DriverEntityValue(bool value) { _value = value; }
        public DriverEntityValue(long value) { _value = value; }
        public DriverEntityValue(DriverEntityValueRange value) { _value = value; }

        public DriverEntityValue(IEnumerable<KeyValuePair<string, DriverEntityValue>> entries)
        {
            _value = entries.ToDictionary(e => e.Key, e => e.Value._value);
        }

        internal DriverEntityValue(object value) { _value = value; }

        internal object Value => _value;

        public T GetValue<T>()
        {
            return (T)_value;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(_value, RenderSettings);
        }
    }

    public enum DriverEntityValueType
    {
        CustomObject
    }

    public class DriverEntityValueRange
    {
        public DriverEntityValueRange(long min, long max, long? step)
        {
            Min = min;
            Max = max;
            Step = step;
        }

        public long Min { get; }
        public long Max { get; }
        public long? Step { get; }
    }

    /// <summary>
    /// A change to one item of a published list: the item's new value, or its deletion.
    /// </summary>
    public sealed class DriverEntityValueUpdate
    {
        private DriverEntityValueUpdate(int index, object value, bool deleted)
        {
            Index = index;
            Value = value;
            Deleted = deleted;
        }

        public int Index { get; }
        public object Value { get; }
        public bool Deleted { get; }

        public static DriverEntityValueUpdate Create(int index, DriverEntityValue value)
        {
            return new DriverEntityValueUpdate(index, value.Value, false);
        }

        public static DriverEntityValueUpdate CreateDeletion(int index)
        {
            return new DriverEntityValueUpdate(index, null, true);
        }

        public static DriverEntityValue Create(DriverEntityValueUpdate update)
        {
            return new DriverEntityValue(update);
        }
    }
}
