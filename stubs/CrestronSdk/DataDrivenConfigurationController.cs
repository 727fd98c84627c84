// Stand-in for the Crestron Home driver SDK's setup wizard: not the real SDK, only the members the
// Schlage driver calls, plus the host side that shows and applies the wizard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Resources;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// A setup wizard defined by the driver's definition file. The host applies values to it; the
    /// driver pushes values back with <see cref="NotifyValuesChanged"/>.
    /// </summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            ApplyAll,
            ApplyStep,
            ClearValues
        }

        private readonly Dictionary<string, DriverEntityValue?> _values = new Dictionary<string, DriverEntityValue?>();

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            Steps = args.Steps;
        }

        /// <summary>Host side: the wizard's steps.</summary>
        public IList<ConfigurationStep> Steps { get; }

        /// <summary>Host side: each item's value, as last applied by the host or pushed by the driver.</summary>
        public IDictionary<string, DriverEntityValue?> Values
        {
            get { lock (_values) { return new Dictionary<string, DriverEntityValue?>(_values); } }
        }

        /// <summary>Host side: the values the driver just pushed.</summary>
        public event Action<IList<KeyValuePair<string, DriverEntityValue?>>> ValuesChanged;

        public void NotifyValuesChanged(IEnumerable<KeyValuePair<string, DriverEntityValue?>> values)
        {
            List<KeyValuePair<string, DriverEntityValue?>> changes = values.ToList();
            Store(changes);
            ValuesChanged?.Invoke(changes);
        }

        /// <summary>Host side: the wizard's final Apply.</summary>
        public ConfigurationItemErrors ApplyAll(IDictionary<string, DriverEntityValue?> values)
        {
            Store(values);
            return ApplyConfiguration(ApplyConfigurationAction.ApplyAll, null, values);
        }

        /// <summary>Host side: one step's Next; a null step id stands for the final Apply.</summary>
        public ConfigurationItemErrors ApplyStep(string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            Store(values);
            return ApplyConfiguration(ApplyConfigurationAction.ApplyStep, stepId, values);
        }

        /// <summary>Host side: clears these items.</summary>
        public ConfigurationItemErrors ClearValues(IEnumerable<string> keys)
        {
            Dictionary<string, DriverEntityValue?> values = keys.ToDictionary(k => k, k => (DriverEntityValue?)null);
            Store(values);
            return ApplyConfiguration(ApplyConfigurationAction.ClearValues, null, values);
        }

        protected abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        private void Store(IEnumerable<KeyValuePair<string, DriverEntityValue?>> values)
        {
            lock (_values)
            {
                foreach (var pair in values)
                    _values[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// A wizard whose applies go to one delegate.
    /// </summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        /// <param name="args">The wizard definition.</param>
        /// <param name="apply">Receives every apply.</param>
        /// <param name="reserved1">A further handler of the real SDK; this stand-in takes none.</param>
        /// <param name="reserved2">A further handler of the real SDK; this stand-in takes none.</param>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Delegate reserved1, Delegate reserved2)
            : base(args)
        {
            _apply = apply;
        }

        protected override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }

    public class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(IList<ConfigurationStep> steps)
        {
            Steps = steps;
        }

        internal IList<ConfigurationStep> Steps { get; }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(resources.Definition["steps"].ToObject<List<ConfigurationStep>>());
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Resources
{
    /// <summary>
    /// The resources shipped inside a driver assembly: its driver definition, the one embedded
    /// JSON file.
    /// </summary>
    public class DriverImplementationResources
    {
        public DriverImplementationResources(Assembly driverAssembly)
        {
            string name = driverAssembly.GetManifestResourceNames().Single(n => n.EndsWith(".json"));
            using (var reader = new StreamReader(driverAssembly.GetManifestResourceStream(name)))
                Definition = JObject.Parse(reader.ReadToEnd());
        }

        internal JObject Definition { get; }
    }

    /// <summary>One page of the setup wizard.</summary>
    public class ConfigurationStep
    {
        public string Id { get; set; }
        public List<ConfigurationItem> Items { get; set; }
    }

    /// <summary>One field of a wizard page.</summary>
    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
    }
}
