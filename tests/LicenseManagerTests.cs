/*
 * Tests LicenseManager on its own against a storage folder per test, with a loopback listener as
 * the licence API where a test needs one. Results are read through State, IsLicensed,
 * StatusMessage, the LicenseChanged events and the log lines the manager writes. The tests cover
 * trial start and reload, the HMAC check of stored trial data, expiry, refused offline keys, each
 * outcome of a cloud check, and the periodic check. Parallel test runs are turned off for the
 * whole assembly, because DriverHost changes process-wide environment variables and a fixed
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrestronLicensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LicenseManagerTests : IDisposable
    {
        private const string Refusal = "{\"licensed\":false,\"message\":\"No licence for this processor.\"}";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();

        /// <summary>
        /// Defaults are a 2-hour trial, a check every 24 h and a fixed secret. A null apiUrl leaves
        /// no cloud address, and secret null leaves offline keys unconfigured.
        /// </summary>
        private LicenseManager Create(string apiUrl = null, int trialHours = 2, int checkHours = 24, string secret = "test-secret")
        {
            return new LicenseManager(new LicenseConfig
            {
                DriverId = "test-driver",
                DriverVersion = "1.0.0",
                ProcessorMac = "02:00:00:00:00:01",
                ApiBaseUrl = apiUrl,
                OfflineKeySecret = secret,
                StoragePath = _folder,
                TrialDurationHours = trialHours,
                CloudCheckIntervalHours = checkHours,
                Logger = _log.Enqueue,
                TelemetryProvider = () => new TelemetryInfo { ProcessorModel = "CP4" }
            });
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void Initialize_FreshFolder_StartsTrialAndRaisesLicenseChanged()
        {
            using var license = Create();
            var changes = new List<LicenseState>();
            license.LicenseChanged += (s, e) => changes.Add(e.State);

            license.Initialize();

            Assert.Equal(LicenseState.Trial, license.State);
            Assert.True(license.IsLicensed);
            // The 2 trial hours appear as 120 minutes.
            Assert.Equal("Trial active — 120 minutes remaining", license.StatusMessage);
            Assert.InRange(license.GetTrialRemainingTime().TotalMinutes, 119, 120);
            Assert.Equal(new[] { LicenseState.Trial }, changes);
        }

        [Fact]
        public void Trial_StartIsKeptAcrossRestart_ButNotUnderAnotherSecret()
        {
            using (var first = Create()) first.Initialize();
            // Substring(19, 19) takes the 19 characters that follow the 19-character prefix "New
            // trial started: ".
            string started = _log.Single(l => l.StartsWith("New trial started: ")).Substring(19, 19);

            // Same folder and same secret: the stored start is loaded and not renewed.
            using (var second = Create()) second.Initialize();
            Assert.StartsWith("Trial state loaded. Started: " + started, _log.Single(l => l.StartsWith("Trial state loaded")));

            // Under another secret the stored data fails its HMAC check and a second trial starts.
            using (var other = Create(secret: "another-secret")) other.Initialize();
            Assert.Contains(_log, l => l.StartsWith("Trial data HMAC mismatch"));
            Assert.Equal(2, _log.Count(l => l.StartsWith("New trial started: ")));
        }

        [Fact]
        public void Initialize_TrialOver_IsExpiredAndStaysExpiredAfterRefusal()
        {
            using var server = new LoopbackListener(Refusal);
            // trialHours 0 ends the trial at once.
            using var license = Create(server.Url, trialHours: 0);

            license.Initialize();
            Assert.Equal(LicenseState.Expired, license.State);
            Assert.False(license.IsLicensed);
            Assert.Equal(TimeSpan.Zero, license.GetTrialRemainingTime());

            // A refusing answer does not lift the Expired state.
            license.CheckNow();
            Assert.Equal(LicenseState.Expired, license.State);
            Assert.Equal("Trial expired. Purchase a license at renvenia.com.", license.StatusMessage);
        }

        [Fact]
        public void ApplyOfflineKey_RefusesWrongEmptyAndUnconfiguredKeys()
        {
            using var license = Create();
            license.Initialize();

            // A well-formed but wrong key leaves the trial in place and writes no offline.key.
            license.ApplyOfflineKey("1234-5678-9ABC-DEF0-1234-5678");
            Assert.Equal(LicenseState.Trial, license.State);
            Assert.StartsWith("Invalid offline key.", license.StatusMessage);
            Assert.False(File.Exists(Path.Combine(_folder, "offline.key")));

            license.ApplyOfflineKey("");
            Assert.Contains("Empty offline key provided.", _log);

            // This manager is never initialized; an empty key and a missing secret are each
            // refused with their own log line.
            using var noSecret = Create(secret: null);
            noSecret.ApplyOfflineKey("1234");
            Assert.Contains("Offline key validation not configured.", _log);
        }

        [Fact]
        public void ClearOfflineKey_WithoutStoredKey_KeepsState()
        {
            using var license = Create();
            license.Initialize();

            license.ClearOfflineKey();

            Assert.Equal(LicenseState.Trial, license.State);
            Assert.DoesNotContain("Offline key cleared by integrator.", _log);
        }

        [Fact]
        public void CheckNow_Refusal_SendsTelemetryAndKeepsTrial()
        {
            using var server = new LoopbackListener(Refusal);
            using var license = Create(server.Url);
            license.Initialize();

            license.CheckNow();

            // Take blocks until the body is stored. The MAC is sent without colons, so
            // 02:00:00:00:00:01 becomes 020000000001, and the model comes from the telemetry
            // provider.
            string request = server.Requests.Take();
            Assert.Contains("\"mac\":\"020000000001\"", request);
            Assert.Contains("\"driverId\":\"test-driver\"", request);
            Assert.Contains("\"processorModel\":\"CP4\"", request);
            Assert.Contains("\"trialActive\":true", request);
            Assert.Equal(LicenseState.Trial, license.State);
            Assert.Contains("Cloud: not licensed. No licence for this processor.", _log);
        }

        [Fact]
        public void CheckNow_RevokedThenLifted_FallsBackToTrial()
        {
            // Revoked, then a plain refusal: the state drops to Revoked and then returns to Trial,
            // with LicenseChanged raised for each change.
            using var server = new LoopbackListener("{\"licensed\":false,\"message\":\"License revoked\"}");
            using var license = Create(server.Url);
            var changes = new List<LicenseState>();
            license.LicenseChanged += (s, e) => changes.Add(e.State);
            license.Initialize();

            license.CheckNow();
            Assert.Equal(LicenseState.Revoked, license.State);
            Assert.False(license.IsLicensed);
            Assert.Equal("License revoked. Contact support@renvenia.com.", license.StatusMessage);

            server.Answer = Refusal;
            license.CheckNow();
            Assert.Equal(LicenseState.Trial, license.State);
            Assert.True(license.IsLicensed);
            Assert.Equal(new[] { LicenseState.Trial, LicenseState.Revoked, LicenseState.Trial }, changes);
        }

        [Fact]
        public void CheckNow_UnverifiableToken_KeepsStateAndCachesNothing()
        {
            // The server reports licensed, but the token fails verification, so the state stays
            // Trial and no license.tok is written.
            using var server = new LoopbackListener("{\"licensed\":true,\"token\":\"eyJtYWMiOiIxIn0.c2ln\"}");
            using var license = Create(server.Url);
            license.Initialize();

            license.CheckNow();

            Assert.Equal(LicenseState.Trial, license.State);
            Assert.Equal("Server: licensed. Driver key verify failed — contact support@renvenia.com.", license.StatusMessage);
            Assert.False(File.Exists(Path.Combine(_folder, "license.tok")));
        }

        [Fact]
        public void CheckNow_NoAnswer_KeepsState()
        {
            // Nothing listens on this port, so the request fails, which counts as no result and
            // leaves the trial text unchanged.
            using var license = Create("http://127.0.0.1:" + LoopbackListener.FreePort());
            license.Initialize();

            license.CheckNow();

            Assert.Equal(LicenseState.Trial, license.State);
            Assert.Equal("Trial active — 120 minutes remaining", license.StatusMessage);
            Assert.Contains("Cloud check returned no result (offline or error).", _log);
        }

        [Fact]
        public void PeriodicCheck_RunsWithoutBeingAsked()
        {
            using var server = new LoopbackListener(Refusal);
            // checkHours 0 makes the periodic check due at once, so a request arrives within 3 s
            // without calling CheckNow.
            using var license = Create(server.Url, checkHours: 0);

            license.Initialize();

            Assert.True(server.Requests.TryTake(out _, TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void Dispose_CanBeRepeated()
        {
            // No using block here, so Dispose can be called twice by hand; the second call must
            // not throw.
            var license = Create();
            license.Initialize();

            license.Dispose();
            license.Dispose();

            Assert.Equal(LicenseState.Trial, license.State);
        }
    }
}
