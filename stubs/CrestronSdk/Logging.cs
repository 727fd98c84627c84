// Stand-in for the Crestron Home driver SDK's creation arguments, logging and field errors: not
// the real SDK, only the members the Schlage driver and the host stand-in use.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(DriverControllerLogger logger)
        {
            Logger = logger;
        }

        public DriverControllerLogger Logger { get; }
    }

    /// <summary>
    /// The wizard's answer to an apply: an error text for each field that was refused.
    /// </summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> fieldErrors, string message)
        {
            FieldErrors = fieldErrors;
        }

        public IDictionary<string, string> FieldErrors { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel
    {
        Info,
        Error
    }

    /// <summary>
    /// Hands a driver's log lines to the host.
    /// </summary>
    public class DriverControllerLogger
    {
        private readonly Action<string, LogEntryLevel, string> _sink;

        public DriverControllerLogger(Action<string, LogEntryLevel, string> sink)
        {
            _sink = sink;
        }

        public void Log(string controllerId, LogEntryLevel level, string message)
        {
            _sink(controllerId, level, message);
        }
    }
}
