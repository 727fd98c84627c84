/*
 * Starts a separate driver for each test, without connecting a cloud. The tests check the licence
 * page at startup, the field checks of the sign-in step, how two overlapping connects run one
 * after the other, the debug-log file toggle and the bound on the polling interval. The test that
 * points the cloud URL at a slow listener puts the old value back in finally, because the variable
 * is shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using Crestron.SimplSharp;
using Xunit;

namespace Tests
{
    public class DriverStartTests
    {
        [Fact]
        public void Start_FreshInstall_PushesTrialAndThisMachinesMacToLicencePage()
        {
            using var host = new DriverHost();

            // The status is pushed after Start returns, so the test waits until it appears.
            DriverHost.WaitFor(() => host.WizardValue("LicenseStatus") != null);

            // A fresh folder starts a 120-minute trial; 119 is also accepted because a minute may
            // pass between the start and the read.
            Assert.Matches("^\"Trial active — 1(20|19) minutes remaining\"$", host.WizardValue("LicenseStatus"));
            string mac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
            // An empty MAC would make the equality below meaningless, so it is refused first.
            Assert.NotEqual("", mac);
            Assert.Equal("\"" + mac + "\"", host.WizardValue("ProcessorMac"));
            Assert.Equal("false", host.WizardValue("CheckLicense"));
        }

        [Fact]
        public void CloudAuthStep_RefusesAnEmptyUsernameThenAnEmptyPassword()
        {
            using var host = new DriverHost();

            // With both fields empty, only the username error comes back; the password is checked
            // once a username is present.
            var errors = host.Wizard.ApplyStep("CloudAuth", DriverHost.Values(("Username", ""), ("Password", "")));
            Assert.Equal("Email address is required", Assert.Single(errors.FieldErrors).Value);

            errors = host.Wizard.ApplyStep("CloudAuth", DriverHost.Values(("Username", "owner@example.com"), ("Password", "")));
            Assert.Equal("Password is required", errors.FieldErrors["Password"]);

            // A step with nothing to refuse returns null, not an empty error set.
            Assert.Null(host.Wizard.ApplyStep("License", DriverHost.Values()));
        }

        [Fact]
        public void ApplyWhileConnecting_TheNewConnectWaitsForTheOneRunning()
        {
            string cloudUrl = Environment.GetEnvironmentVariable("SCHLAGE_API_URL");
            // The sign-in answer takes 4 s, which leaves time for the second ApplyAll to arrive
            // while the first connect is still running.
            using var slowCloud = new LoopbackListener("{\"accessToken\":\"t\",\"userId\":\"u\",\"expiresIn\":3600}") { DelayMs = 4000 };
            Environment.SetEnvironmentVariable("SCHLAGE_API_URL", slowCloud.Url);
            try
            {
                using var host = new DriverHost();
                var credentials = DriverHost.Values(("Username", "owner@example.com"), ("Password", "front-door-2026"));
                host.Wizard.ApplyAll(credentials);
                DriverHost.WaitFor(() => host.Logged("Schlage: Authenticating..."));
                host.Wizard.ApplyAll(credentials);

                // The second Authenticating line shows that the second connect has begun.
                DriverHost.WaitFor(() => host.Log.Count(l => l == "Schlage: Authenticating...") == 2);
                var log = host.Log.ToList();
                // The first connect fails at discovery, on the sign-in answer, before the second signs in.
                Assert.InRange(log.FindIndex(l => l.StartsWith("Schlage: Initialization error")), 0, log.LastIndexOf("Schlage: Authenticating..."));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SCHLAGE_API_URL", cloudUrl);
            }
        }

        [Fact]
        public void DebugLogToggle_WritesItsFileOnlyWhileOn()
        {
            using var host = new DriverHost();
            string file = Path.Combine(DriverHost.LicenseFolder, "debug.log");

            // The file already holds the enable line and the missing-credentials note when
            // ApplyAll returns.
            host.Wizard.ApplyAll(DriverHost.Values(("EnableDebugLog", true)));
            string text = File.ReadAllText(file);
            Assert.Contains("[INFO] Schlage: Debug file logging ENABLED", text);
            Assert.Contains("[INFO] Schlage: ApplyAll — credentials missing", text);

            host.Wizard.ApplyAll(DriverHost.Values(("EnableDebugLog", false)));
            text = File.ReadAllText(file);
            Assert.Contains("Debug file logging DISABLED", text);

            // With logging off, a later unrelated apply must leave the file text unchanged.
            host.Wizard.ApplyAll(DriverHost.Values(("PollingInterval", 60)));
            Assert.Equal(text, File.ReadAllText(file));
        }

        [Fact]
        public void DebugLogStep_PollingIntervalOutOfRange_FallsBackToTheDefault()
        {
            using var host = new DriverHost();

            // 5000 is out of range, so the next License step logs the 30 s default; 120 is
            // accepted and logged as it is.
            host.Wizard.ApplyStep("DebugLog", DriverHost.Values(("PollingInterval", 5000)));
            host.Wizard.ApplyStep("License", DriverHost.Values());
            Assert.EndsWith("polling=30s", host.Log.Last(l => l.StartsWith("Schlage: ApplyStep 'License'")));

            host.Wizard.ApplyStep("DebugLog", DriverHost.Values(("PollingInterval", 120)));
            host.Wizard.ApplyStep("License", DriverHost.Values());
            Assert.EndsWith("polling=120s", host.Log.Last(l => l.StartsWith("Schlage: ApplyStep 'License'")));
        }
    }
}
