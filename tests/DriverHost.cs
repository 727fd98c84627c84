/*
 * Gives tests a small API over the running driver. Get and Do reach a property or command by
 * controller id on the root or a child, Log and Pushes collect output, and Wizard, Values and
 * WizardValue drive the configuration pages. The constructor sets the licence URL variable and
 * removes the licence folder before Start, so the driver sees both from its first moment. Watch
 * subscribes to the root and, through SubControllersAdded, to each child reported later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the driver through its start class, as Crestron Home does, on a fresh install (the
    /// driver's licence folder absent), and keeps what it logs and the property values its
    /// entities push. Its licence API is a refusing
    /// listener of the test's own unless another URL is given.
    /// </summary>
    public sealed class DriverHost : IDisposable
    {
        /// <summary>
        /// Fixed path, shared by every host in the run, that holds the licence data and debug.log.
        /// </summary>
        public const string LicenseFolder = "/user/Data/ThirdParty/RenveNia/schlage-lock-driver";

        /// <summary>
        /// One static refusing listener serves each host built without a URL and stays open for the
        /// whole run.
        /// </summary>
        private static readonly LoopbackListener RefusingLicenseApi =
            new LoopbackListener("{\"licensed\":false,\"message\":\"No licence for this processor.\"}");

        public DriverHost(string licenseApiUrl = null)
        {
            // Environment variables are process-wide, so the host built last decides the URL for
            // the driver it starts.
            Environment.SetEnvironmentVariable("SCHLAGE_LICENSE_API_URL", licenseApiUrl ?? RefusingLicenseApi.Url);
            if (Directory.Exists(LicenseFolder)) Directory.Delete(LicenseFolder, true);
            // The driver assembly is loaded by name, and the logger keeps only the message text,
            // dropping id and level.
            Root = DriverEntryPoint.Start(Assembly.Load("SchlageLockDriver"),
                new DriverControllerLogger((id, level, message) => Log.Enqueue(message)));
            Watch(Root.Entity);
        }

        public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();

        /// <summary>Each pushed value as "controllerId propertyId = value", in order.</summary>
        public ConcurrentQueue<string> Pushes { get; } = new ConcurrentQueue<string>();
        public ConfigurableDriverEntity Root { get; }
        public DataDrivenConfigurationController Wizard => Root.ConfigurationController;

        private void Watch(ReflectedAttributeDriverEntity entity)
        {
            entity.PropertyChanged += (e, id, value) => Pushes.Enqueue(e.ControllerId + " " + id + " = " + value);
            // Children that arrive through this event are watched the same way, so their pushes
            // join the same queue.
            entity.SubControllersAdded += added =>
            {
                foreach (var controller in added) Watch(controller.Entity);
            };
        }

        /// <summary>
        /// Turns pairs into wizard values: bool and long map directly, int widens to long, and
        /// anything else is cast to string, which throws for other types. For example,
        /// ("PollingInterval", 60) becomes a long 60. Duplicate keys throw in ToDictionary.
        /// </summary>
        public static Dictionary<string, DriverEntityValue?> Values(params (string Key, object Value)[] pairs)
        {
            return pairs.ToDictionary(p => p.Key, p => (DriverEntityValue?)(p.Value switch
            {
                bool b => new DriverEntityValue(b),
                long l => new DriverEntityValue(l),
                int i => new DriverEntityValue((long)i),
                _ => new DriverEntityValue((string)p.Value)
            }));
        }

        public string WizardValue(string key)
        {
            // Null when the key is absent or its value is null, otherwise the value's text, with
            // strings in quotes as the asserts show.
            return Wizard.Values.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        public ReflectedAttributeDriverEntity Entity(string controllerId)
        {
            // Any id other than the root's must match exactly one sub-controller, or Single
            // throws.
            return controllerId == Root.ControllerId
                ? Root.Entity
                : Root.Entity.SubControllers.Single(c => c.ControllerId == controllerId).Entity;
        }

        public string Get(string controllerId, string propertyId)
        {
            return Entity(controllerId).GetPropertyValue(propertyId).ToString();
        }

        public string Do(string controllerId, string commandId, params string[] arguments)
        {
            return Entity(controllerId).RunCommand(commandId, arguments).ToString();
        }

        public bool Logged(string text)
        {
            return Log.Any(line => line.Contains(text));
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 100 ms until the condition holds or time runs out.
            while (!condition() && clock.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(100);
            // The final check runs once more, so a success in the last interval still passes and a
            // timeout fails with this message.
            Assert.True(condition(), "condition not met within " + seconds + " s");
        }

        /// <summary>Clears the credentials, which disconnects the driver.</summary>
        public void Dispose()
        {
            Wizard.ClearValues(new[] { "Username", "Password" });
        }
    }
}
