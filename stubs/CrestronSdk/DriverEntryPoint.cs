// Stand-in for the Crestron Home driver SDK's start contract: not the real SDK. A driver assembly
// names its start class with DriverEntryPointAttribute; the host calls Start to run it.
using System;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Resources;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>Names the driver's start class, a <see cref="DriverEntryPoint"/>.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class DriverEntryPointAttribute : Attribute
    {
        public DriverEntryPointAttribute(Type entryPointType)
        {
            EntryPointType = entryPointType;
        }

        public Type EntryPointType { get; }
    }

    /// <summary>
    /// A driver's start class: creates the root controller the host runs.
    /// </summary>
    public abstract class DriverEntryPoint
    {
        public abstract ConfigurableDriverEntity CreateRootController(DriverControllerCreationArgs args,
            DriverImplementationResources resources);

        /// <summary>Host side: starts the driver in this assembly and returns its root controller.</summary>
        public static ConfigurableDriverEntity Start(Assembly driverAssembly, DriverControllerLogger logger)
        {
            var attribute = driverAssembly.GetCustomAttribute<DriverEntryPointAttribute>();
            if (attribute == null)
                throw new InvalidOperationException(driverAssembly.GetName().Name + " names no driver entry point.");
            var entryPoint = (DriverEntryPoint)Activator.CreateInstance(attribute.EntryPointType);
            return entryPoint.CreateRootController(new DriverControllerCreationArgs(logger),
                new DriverImplementationResources(driverAssembly));
        }
    }
}
