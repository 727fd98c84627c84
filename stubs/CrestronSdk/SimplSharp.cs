// Stand-in for Crestron.SimplSharp on a processor: not the real library. Timers run on the
// thread pool; the MAC address and OS facts are this machine's.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// Calls back once after a delay, or repeatedly with a period, until stopped.
    /// </summary>
    public class CTimer
    {
        private readonly Timer _timer;

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime)
            : this(callback, userSpecific, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(_ => callback(userSpecific), null, dueTime, repeatPeriod);
        }

        public void Stop()
        {
            _timer.Dispose();
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>
        /// The MAC address of this machine's running adapter with this index (loopback left out),
        /// as "aa:bb:cc:dd:ee:ff", or empty when there is none.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Skip(adapterId)
                .FirstOrDefault();
            if (adapter == null)
                return string.Empty;
            return string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }

    public static class CrestronEnvironment
    {
        public static PlatformID DevicePlatform => Environment.OSVersion.Platform;

        public static OperatingSystemVersion OSVersion { get; } = new OperatingSystemVersion();
    }

    public class OperatingSystemVersion
    {
        public string Firmware => RuntimeInformation.OSDescription;

        public Version Version => Environment.OSVersion.Version;
    }
}
