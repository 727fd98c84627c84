using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Resources;

[assembly: DriverEntryPoint(typeof(SchlageLockDriver.SchlageDriverEntryPoint))]

namespace SchlageLockDriver
{
    /// <summary>
    /// The class Crestron Home calls to start the driver: it creates the platform entity and hands
    /// it back as the root controller, with its setup wizard.
    /// </summary>
    public class SchlageDriverEntryPoint : DriverEntryPoint
    {
        public override ConfigurableDriverEntity CreateRootController(DriverControllerCreationArgs args,
            DriverImplementationResources resources)
        {
            var platform = new SchlagePlatformEntity(args, resources);
            return new ConfigurableDriverEntity(platform.ControllerId, platform, platform.ConfigurationController);
        }
    }
}
