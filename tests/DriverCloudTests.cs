/*
 * Exercises a driver that is already connected to a lock cloud. It calls properties and commands
 * on the root and the two lock entities through the host's Get and Do. It then checks each effect
 * on the entity, by reading values or the Pushes queue, and in the cloud's own record of the
 * device, through the fixture's Device and Call helpers. xUnit builds one ConnectedDriver for the
 * whole class and hands it to every test, so cloud-side changes such as lock state, name,
 * auto-lock time and access codes carry over from one test to the next. Tests that need another
 * licence answer or other credentials build and connect a DriverHost of their own.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class DriverCloudTests : IClassFixture<ConnectedDriver>
    {
        private const string Front = "schlage-lock-front";
        private const string Garage = "schlage-lock-garage";
        /// <summary>
        /// Property id of the lock's user list, whose JSON text the users tests search directly.
        /// </summary>
        private const string Users = "entryUserManagement:users";

        private readonly ConnectedDriver _driver;
        /// <summary>
        /// The host the fixture connected; tests that change licence or credentials use a separate
        /// host instead of this one.
        /// </summary>
        private readonly DriverHost _host;

        public DriverCloudTests(ConnectedDriver driver)
        {
            _driver = driver;
            _host = driver.Host;
        }

        /// <summary>
        /// Reads one attribute as the cloud record now holds it and casts it to int, so the
        /// attribute must be present and numeric.
        /// </summary>
        private int CloudAttribute(string deviceId, string name)
        {
            return (int)_driver.Device(deviceId)["attributes"][name];
        }

        [Fact]
        public void Connect_RegistersBothLocksAndPushesTheirState()
        {
            // Get returns each value's string form, so booleans compare as true or false and
            // string values carry their JSON quotes.
            Assert.Equal("true", _host.Get("$root", "onlineIndicator:isOnline"));
            // Assert.Equal on sequences also checks order, so front must be registered before
            // garage.
            Assert.Equal(new[] { Front, Garage }, _host.Root.Entity.SubControllers.Select(c => c.ControllerId));
            // managedDevices is one JSON text; only the start of the garage entry is matched, so
            // the fields after Name are not checked.
            Assert.Contains("\"schlage-lock-garage\":{\"Category\":\"Lock\",\"Name\":\"Schlage Encode Smart WiFi Lever\"",
                _host.Get("$root", "platform:managedDevices"));
            // These lines show that the name and serial number reached the host as PropertyChanged
            // events, not only as values that can be read.
            Assert.Contains(Front + " deviceName:name = \"Front Door\"", _host.Pushes);
            Assert.Contains(Garage + " deviceInformation:serialNumber = \"FE789-0002\"", _host.Pushes);
        }

        [Fact]
        public void RefreshDevices_KeepsTheRegisteredEntitiesAndTheirUsers()
        {
            // The entity objects themselves are kept, so the comparison after the refresh shows
            // that the same children remain.
            var entities = _host.Root.Entity.SubControllers.Select(c => c.Entity).ToList();
            string users = _host.Get(Front, Users);

            _host.Do("$root", "platform:refreshDevices");

            // Logged matches a substring of any log line.
            Assert.True(_host.Logged("Schlage: Re-discovery — updating existing child devices..."));
            Assert.Equal(entities, _host.Root.Entity.SubControllers.Select(c => c.Entity));
            Assert.Equal(users, _host.Get(Front, Users));
        }

        [Fact]
        public void Polling_BringsAChangeMadeInTheCloudToTheLock()
        {
            // The change is written straight to the cloud record, and the driver sees it only on a
            // later poll, so the test waits rather than asserting at once.
            _driver.Call(HttpMethod.Put, "/devices/lock-front",
                new { attributes = new { lockState = 0, lockStateMetadata = new { actionType = "thumbturn" } } });

            // lockState 0 with actionType thumbturn is expected to appear as an UnlockedManually
            // event. WaitFor gives up after 15 s.
            DriverHost.WaitFor(() => _host.Get(Front, "lock:lastLockEvent") == "{\"Type\":\"UnlockedManually\"}");
            Assert.Equal("\"Unlocked\"", _host.Get(Front, "lock:state"));
        }

        [Fact]
        public void LockAndUnlock_MoveTheLockInTheCloud()
        {
            // A result of "None" means the command reported no error; in the cloud, lockState 1 is
            // locked and 0 is unlocked.
            Assert.Equal("\"None\"", _host.Do(Front, "lock:lock"));
            Assert.Equal("\"Locked\"", _host.Get(Front, "lock:state"));
            Assert.Equal("{\"Type\":\"LockedRemotely\"}", _host.Get(Front, "lock:lastLockEvent"));
            Assert.Equal(1, CloudAttribute("lock-front", "lockState"));

            Assert.Equal("\"None\"", _host.Do(Front, "lock:unlock"));
            Assert.Equal("\"Unlocked\"", _host.Get(Front, "lock:state"));
            Assert.Equal(0, CloudAttribute("lock-front", "lockState"));
        }

        [Fact]
        public void LockAndUnlock_RefusedForAJammedLock_ClearTheStateAndReportTimedOut()
        {
            // lockState 2 in the cloud is what the driver shows as Jammed once it has polled.
            _driver.Call(HttpMethod.Put, "/devices/lock-garage", new { attributes = new { lockState = 2 } });
            DriverHost.WaitFor(() => _host.Get(Garage, "lock:state") == "\"Jammed\"");
            // Pushes made before the commands are skipped, so the checks below see only what the
            // two refused commands caused.
            int start = _host.Pushes.Count;

            Assert.Equal("\"TimedOut\"", _host.Do(Garage, "lock:lock"));
            Assert.Equal("\"TimedOut\"", _host.Do(Garage, "lock:unlock"));

            var states = _host.Pushes.Skip(start).Where(p => p.StartsWith(Garage + " lock:state = ")).ToList();
            // Searching for null only after the Locking push checks the order: Locking first, then
            // a cleared state.
            int locking = states.IndexOf(Garage + " lock:state = \"Locking\"");
            Assert.True(locking >= 0);
            Assert.Contains(Garage + " lock:state = null", states.Skip(locking));
            // The cloud value stays 2, so neither refused command changed the lock there.
            Assert.Equal(2, CloudAttribute("lock-garage", "lockState"));
        }

        [Fact]
        public void AutoLock_SwitchAndDelayReachTheCloud()
        {
            // Turning auto-lock off stores autoLockTime 0 in the cloud. Turning it on again
            // restores a 30 s delay, and a delay of 60 keeps it enabled and writes 60.
            Assert.Equal("\"None\"", _host.Do(Front, "lock:setAutoLock", "false"));
            Assert.Equal("false", _host.Get(Front, "lock:autoLockEnabled"));
            Assert.Equal(0, CloudAttribute("lock-front", "autoLockTime"));

            Assert.Equal("\"None\"", _host.Do(Front, "lock:setAutoLock", "true"));
            Assert.Equal("30", _host.Get(Front, "lock:autoLockDelay"));
            Assert.Equal(30, CloudAttribute("lock-front", "autoLockTime"));

            Assert.Equal("\"None\"", _host.Do(Front, "lock:setAutoLockDelay", "60"));
            Assert.Equal("true", _host.Get(Front, "lock:autoLockEnabled"));
            Assert.Equal("60", _host.Get(Front, "lock:autoLockDelay"));
            Assert.Equal(60, CloudAttribute("lock-front", "autoLockTime"));
        }

        [Fact]
        public void VolumeLevel_ReachesTheCloud()
        {
            // Volume level 0 appears in the cloud as beeperEnabled 0.
            Assert.Equal("\"None\"", _host.Do(Front, "lock:setVolumeLevel", "0"));

            Assert.Equal("0", _host.Get(Front, "lock:volumeLevel"));
            Assert.Equal(0, CloudAttribute("lock-front", "beeperEnabled"));
        }

        [Fact]
        public void SetName_RenamesTheLockInTheCloud()
        {
            // The result is not checked. The new name stays in the shared fixture, so later tests
            // in this class see it.
            _host.Do(Front, "deviceName:setName", "Back Door");

            Assert.Equal("\"Back Door\"", _host.Get(Front, "deviceName:name"));
            Assert.Equal("Back Door", (string)_driver.Device("lock-front")["name"]);
        }

        [Fact]
        public void Users_AreAddedModifiedAndRemoved()
        {
            // Arguments are name, PIN and a JSON schedule. A Temporary type with Start and End in
            // Unix seconds becomes a temporary access code whose expirationSecs equals End.
            var added = JObject.Parse(_host.Do(Front, "entryUserManagement:addUser", "Alice", "2468",
                "{\"AccessType\":\"Temporary\",\"ValidityPeriod\":{\"Start\":\"1767225600\",\"End\":\"1767830400\"}}"));
            Assert.Equal("None", (string)added["Error"]);
            // The returned UserId is the cloud's accesscodeId, which the lookup below relies on.
            string id = (string)added["UserId"];
            Assert.Contains(_driver.Call(HttpMethod.Get, "/devices/lock-front/accesscodes"),
                c => (string)c["accesscodeId"] == id && (string)c["accessCode"] == "2468"
                    && (string)c["scheduleType"] == "temporary" && (long)c["expirationSecs"] == 1767830400);
            Assert.Contains("{\"Id\":\"" + id + "\",\"Name\":\"Alice\"", _host.Get(Front, Users));

            // Arguments are id, name, PIN, a null schedule and enabled false; the cloud check
            // shows the schedule stays temporary.
            Assert.Equal("\"None\"", _host.Do(Front, "entryUserManagement:modifyUser", id, "Alicia", "1357", null, "false"));
            Assert.Contains("{\"Id\":\"" + id + "\",\"Name\":\"Alicia\",\"Enabled\":false,\"Pin\":\"1357\"", _host.Get(Front, Users));
            Assert.Contains(_driver.Call(HttpMethod.Get, "/devices/lock-front/accesscodes"),
                c => (string)c["accesscodeId"] == id && (string)c["friendlyName"] == "Alicia" && (string)c["accessCode"] == "1357"
                    && (bool)c["disabled"] && (string)c["scheduleType"] == "temporary");

            Assert.Equal("\"None\"", _host.Do(Front, "entryUserManagement:removeUser", id));
            // Searching the whole JSON text checks that the id is gone from both the driver's list
            // and the cloud's codes.
            Assert.DoesNotContain(id, _host.Get(Front, Users));
            Assert.DoesNotContain(id, _driver.Call(HttpMethod.Get, "/devices/lock-front/accesscodes").ToString());
        }

        [Fact]
        public void Users_RefusedRequestsReportTheirError()
        {
            // A two-digit PIN is refused and reported as Other, while an unknown id gives
            // UserNotFound for both remove and modify.
            Assert.Equal("Other", (string)JObject.Parse(_host.Do(Front, "entryUserManagement:addUser", "Bob", "12"))["Error"]);
            Assert.Equal("\"UserNotFound\"", _host.Do(Front, "entryUserManagement:removeUser", "no-such-code"));
            Assert.Equal("\"UserNotFound\"", _host.Do(Front, "entryUserManagement:modifyUser", "no-such-code", "Bob"));
        }

        [Fact]
        public void Battery_LevelTextLowIsReportedLow()
        {
            // With the battery data the fixture serves, garage is expected to read Low and front
            // Good.
            Assert.Equal("\"Low\"", _host.Get(Garage, "batteryInformation:state"));
            Assert.Equal("\"Good\"", _host.Get(Front, "batteryInformation:state"));
        }

        [Fact]
        public void CheckLicense_Revoked_BlocksLockCommandsAndLeavesTheCloudLockAlone()
        {
            // A host of its own, so this licence outcome never reaches the shared fixture's
            // driver.
            using var licenseApi = new LoopbackListener("{\"licensed\":false,\"message\":\"No licence.\"}");
            using var host = new DriverHost(licenseApi.Url);
            ConnectedDriver.Connect(host);
            // The check made at start is taken first, so the changed answer below applies to the
            // check asked for through the wizard; TryTake waits up to 10 s.
            Assert.True(licenseApi.Requests.TryTake(out _, 10000), "the check scheduled at start");
            licenseApi.Answer = "{\"licensed\":false,\"message\":\"License revoked\"}";

            // Setting CheckLicense to true asks for a check, and the driver turns the flag back to
            // false afterwards.
            host.Wizard.ApplyAll(DriverHost.Values(("CheckLicense", true)));
            DriverHost.WaitFor(() => host.WizardValue("LicenseStatus") == "\"License revoked. Contact support@renvenia.com.\"");
            Assert.Equal("false", host.WizardValue("CheckLicense"));

            // The cloud lock is set to unlocked first, so the refused lock command can be shown to
            // leave it at 0.
            _driver.Call(HttpMethod.Put, "/devices/lock-front", new { attributes = new { lockState = 0 } });
            Assert.Equal("\"TimedOut\"", host.Do(Front, "lock:lock"));
            Assert.Equal(0, CloudAttribute("lock-front", "lockState"));
        }

        [Fact]
        public void ClearThenReconnectWithAWrongPassword_ShutsDownAndLeavesIndicatorsFalse()
        {
            using var host = new DriverHost();
            ConnectedDriver.Connect(host);

            // With the password cleared, a refresh must not start discovery, which the unchanged
            // count of discovery log lines shows.
            host.Wizard.ClearValues(new[] { "Password" });
            int discoveries = host.Log.Count(l => l == "Schlage: Starting discovery...");
            host.Do("$root", "platform:refreshDevices");
            Assert.Equal(discoveries, host.Log.Count(l => l == "Schlage: Starting discovery..."));

            // A wrong password leads to failed sign-in, after which both root indicators read
            // false.
            host.Wizard.ApplyAll(DriverHost.Values(("Password", "wrong-password")));
            DriverHost.WaitFor(() => host.Logged("Schlage: Authentication failed"));
            Assert.Equal("false", host.Get("$root", "onlineIndicator:isOnline"));
            Assert.Equal("false", host.Get("$root", "readyIndicator:isReady"));
        }
    }
}
