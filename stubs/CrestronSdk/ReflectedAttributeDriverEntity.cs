// Stand-in for the Crestron Home driver SDK's entities: not the real SDK, only the members the
// Schlage driver calls, plus the host side that reads, runs and watches an entity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// Base of a driver entity whose properties and commands are found by their
    /// <see cref="EntityPropertyAttribute"/> and <see cref="EntityCommandAttribute"/> ids.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity
    {
        private readonly List<ConfigurableDriverEntity> _subControllers = new List<ConfigurableDriverEntity>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }

        /// <summary>Host side: the entity, the property id and the new value.</summary>
        public event Action<ReflectedAttributeDriverEntity, string, DriverEntityValue> PropertyChanged;

        /// <summary>Host side: the sub-controllers just registered.</summary>
        public event Action<IList<ConfigurableDriverEntity>> SubControllersAdded;

        /// <summary>Host side: the sub-controllers registered so far.</summary>
        public IList<ConfigurableDriverEntity> SubControllers
        {
            get { lock (_subControllers) { return _subControllers.ToArray(); } }
        }

        protected void NotifyPropertyChanged(string propertyId, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(this, propertyId, value);
        }

        protected DriverEntityValue CreateValueForObject(object value)
        {
            return new DriverEntityValue(value);
        }

        protected DriverEntityValue CreateValueForObjects<T>(IEnumerable<T> values)
        {
            return new DriverEntityValue(values == null ? null : values.ToArray());
        }

        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            return new DriverEntityValue(entries == null ? null : new Dictionary<string, T>(entries));
        }

        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removedControllerIds)
        {
            List<ConfigurableDriverEntity> newOnes = added.ToList();
            lock (_subControllers)
            {
                if (removedControllerIds != null)
                    _subControllers.RemoveAll(c => removedControllerIds.Contains(c.ControllerId));
                _subControllers.AddRange(newOnes);
            }
            SubControllersAdded?.Invoke(newOnes);
        }

        /// <summary>Host side: the current value of the property with this id.</summary>
        public DriverEntityValue GetPropertyValue(string propertyId)
        {
            PropertyInfo property = GetType().GetProperties()
                .FirstOrDefault(p => p.GetCustomAttribute<EntityPropertyAttribute>()?.Id == propertyId);
            if (property == null)
                throw new ArgumentException("No property '" + propertyId + "' on " + ControllerId + ".");
            return new DriverEntityValue(property.GetValue(this));
        }

        /// <summary>
        /// Host side: runs the command with this id. Each argument text is converted to its
        /// parameter's type; a missing one is passed as null or the type's default.
        /// </summary>
        public DriverEntityValue RunCommand(string commandId, IList<string> arguments)
        {
            MethodInfo method = GetType().GetMethods()
                .FirstOrDefault(m => m.GetCustomAttribute<EntityCommandAttribute>()?.Id == commandId);
            if (method == null)
                throw new ArgumentException("No command '" + commandId + "' on " + ControllerId + ".");

            ParameterInfo[] parameters = method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                values[i] = ConvertArgument(i < arguments.Count ? arguments[i] : null, parameters[i].ParameterType);
            try
            {
                return new DriverEntityValue(method.Invoke(this, values));
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static object ConvertArgument(string text, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (text == null)
                return type == target && type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string))
                return text;
            if (target.IsEnum)
                return Enum.Parse(target, text, true);
            return JsonConvert.DeserializeObject(text, type);
        }
    }

    /// <summary>
    /// A controller as the host registers it: its id, its entity and its setup wizard, if any.
    /// </summary>
    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
            DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }
}
