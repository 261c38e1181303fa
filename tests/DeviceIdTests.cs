/*
 * Exercises DeviceIdChecker and DeviceIdHelper against the real registry. Each test begins and
 * ends with the DeviceId and Box Tools keys deleted from both HKLM and HKCU. It seeds the stored
 * state it needs and runs a check. It then asserts on the metric records reported afterwards and
 * on the ids left stored. The expected UUID is read through WMI, so it matches the machine running
 * the tests.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Box.Desktop.DeviceId;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class DeviceIdTests : IDisposable
    {
        private const string DeviceIdKey = @"SOFTWARE\Box\DeviceId";
        private const string ToolsKey = @"Software\Box\Box Tools";

        private readonly DeviceIdCheckerRegistryHandler registry = new DeviceIdCheckerRegistryHandler();
        private readonly string machineUuid;

        /// <summary>
        /// Dispose also runs first, so keys left by an earlier run cannot change the outcome. xUnit
        /// creates a new instance for each test and disposes it afterwards.
        /// </summary>
        public DeviceIdTests()
        {
            Dispose();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(null, new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct")))
            {
                foreach (ManagementObject m in searcher.Get())
                {
                    machineUuid = m["UUID"].ToString();
                }
            }
        }

        public void Dispose()
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // The false argument makes a missing key a no-op instead of an ArgumentException,
                // so cleanup also works on a registry with nothing to delete.
                hive.DeleteSubKeyTree(DeviceIdKey, false);
                hive.DeleteSubKeyTree(ToolsKey, false);
            }
        }

        /// <summary>
        /// Discards all log output, so only the metrics decide a test.
        /// </summary>
        private class NullLogger : DeviceIdCheckerLogger
        {
            public override void Debug(string message, ArgStop stop, string filePath, int lineNumber, string callerName) { }
            public override void Info(string message, ArgStop stop, string filePath, int lineNumber, string callerName) { }
            public override void Warning(string message, ArgStop stop, string filePath, int lineNumber, string callerName) { }
            public override void Error(string message, ArgStop stop, string filePath, int lineNumber, string callerName) { }
            public override void LogException(Exception ex, string message, ArgStop stop, string filePath, int lineNumber, string callerName) { }
        }

        /// <summary>
        /// Keeps each metric as a short string, for example "changed old-id", so a test can compare
        /// the whole sequence, order included, with Assert.Equal.
        /// </summary>
        private class RecordedMetrics : DeviceIdCheckerMetrics
        {
            public readonly List<string> Records = new List<string>();

            public override void RecordNewDeviceIdCreated(string filePath) => Records.Add("new");
            public override void RecordDeviceIdChanged(string oldDeviceId, string filePath) => Records.Add("changed " + oldDeviceId);
            public override void RecordDeviceIdGeneratorError(string errorInfo, string filePath) => Records.Add("error " + errorInfo);
            public override void RecordCheckSkippedNewerVersionFound(string filePath) => Records.Add("skipped");
        }

        /// <summary>
        /// Every HKLM write fails. Other calls go to the base handler.
        /// </summary>
        private class FailingWritesHandler : DeviceIdCheckerRegistryHandler
        {
            public override void SetHKLMRegistryString(string value, string subKeyName, string keyName)
            {
                throw new UnauthorizedAccessException("denied");
            }
        }

        /// <summary>
        /// Runs one full check with a fresh checker and returns only what RecordDelayedMetrics
        /// reports afterwards. runAsRoot becomes the checker's machine-wide flag.
        /// </summary>
        private static List<string> Check(bool runAsRoot, DeviceIdCheckerRegistryHandler handler = null)
        {
            DeviceIdChecker checker = new DeviceIdChecker(new NullLogger(), handler ?? new DeviceIdCheckerRegistryHandler(), runAsRoot);
            checker.CheckDeviceId();
            RecordedMetrics metrics = new RecordedMetrics();
            checker.RecordDelayedMetrics(metrics);
            return metrics.Records;
        }

        private void StoreGlobal(string deviceId, string deviceData)
        {
            registry.SetHKLMRegistryString(deviceId, DeviceIdKey, "DeviceId");
            registry.SetHKLMRegistryString(deviceData, DeviceIdKey, "DeviceData");
        }

        /// <summary>
        /// The version argument lets a test store data of an older or newer format than the current
        /// 1.
        /// </summary>
        private string StoredData(string uuid, int version)
        {
            return new DeviceData { ComputerSystemProductUUID = uuid, Version = version }.SerializeToJson();
        }

        // Jobs 1 and 2: a first machine-wide run stores a new id, a second keeps it.
        [Fact]
        public void MachineWideCheckStoresIdThenKeepsIt()
        {
            // A first run on empty keys reports exactly one "new" record.
            Assert.Equal(new[] { "new" }, Check(true));
            string deviceId = DeviceIdChecker.GetGlobalDeviceId();
            Assert.NotNull(deviceId);
            DeviceData stored = DeviceData.FromJsonString(registry.ReadHKLMRegistryString(DeviceIdKey, "DeviceData"));
            Assert.Equal(machineUuid, stored.ComputerSystemProductUUID);
            Assert.Equal(1, stored.Version);

            // A second run on the same machine reports nothing and keeps the id.
            Assert.Empty(Check(true));
            Assert.Equal(deviceId, DeviceIdChecker.GetGlobalDeviceId());
        }

        // Jobs 1 and 2: the rules for stored data of another machine, version or form.
        [Fact]
        public void MachineWideCheckFollowsStoredData()
        {
            // Same version but another machine's UUID: the id is replaced and the old one is
            // reported.
            StoreGlobal("old-id", StoredData("OTHER-UUID", 1));
            Assert.Equal(new[] { "changed old-id" }, Check(true));
            Assert.NotEqual("old-id", DeviceIdChecker.GetGlobalDeviceId());

            // Data newer than version 1 is left alone, id included, even with a foreign UUID.
            StoreGlobal("old-id", StoredData("OTHER-UUID", 2));
            Assert.Equal(new[] { "skipped" }, Check(true));
            Assert.Equal("old-id", DeviceIdChecker.GetGlobalDeviceId());

            // Older data with this machine's UUID keeps the id. The data is silently rewritten at
            // version 1.
            StoreGlobal("old-id", StoredData(machineUuid, 0));
            Assert.Empty(Check(true));
            Assert.Equal("old-id", DeviceIdChecker.GetGlobalDeviceId());
            Assert.Equal(1, DeviceData.FromJsonString(registry.ReadHKLMRegistryString(DeviceIdKey, "DeviceData")).Version);

            // Text that cannot be parsed is treated like another machine's data.
            StoreGlobal("old-id", "{not json");
            Assert.Equal(new[] { "changed old-id" }, Check(true));
            Assert.NotEqual("old-id", DeviceIdChecker.GetGlobalDeviceId());
        }

        // Job 1 per user: matching machine-wide data clears the user's key; without a
        // machine-wide id, a new id is stored for the user.
        [Fact]
        public void PerUserCheckClearsOrStoresUserData()
        {
            // With a user id and matching machine-wide data, the per-user check deletes the user's
            // whole DeviceId key. Its metrics are not asserted here.
            registry.SetHKCURegistryString("user-id", DeviceIdKey, "DeviceId");
            StoreGlobal("global-id", StoredData(machineUuid, 1));
            Check(false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(DeviceIdKey));

            // Starting from no keys, the per-user check stores a new id under HKCU only and leaves
            // HKLM without one.
            Dispose();
            Assert.Equal(new[] { "new" }, Check(false));
            Assert.Null(DeviceIdChecker.GetGlobalDeviceId());
            Assert.NotNull(registry.ReadHKCURegistryString(DeviceIdKey, "DeviceId"));
        }

        // Job 2: failed writes are reported as errors, and no id is reported as created.
        [Fact]
        public void FailedWritesAreReportedAsErrors()
        {
            // The data save fails once and the id save twice, each reported as an error named
            // after its step, and no "new" record follows.
            Assert.Equal(new[] { "error SaveDeviceData", "error SaveDeviceId", "error SaveDeviceId" }, Check(true, new FailingWritesHandler()));
        }

        // Job 3
        [Fact]
        public void LocalIdIsPreferredOverGlobalId()
        {
            Assert.Null(DeviceIdChecker.GetGlobalDeviceId());
            StoreGlobal("global-id", StoredData(machineUuid, 1));
            // A whitespace-only user id is passed over in favour of the machine-wide one.
            registry.SetHKCURegistryString(" ", DeviceIdKey, "DeviceId");
            Assert.Equal("global-id", DeviceIdChecker.GetLocalThenGlobalDeviceId());

            registry.SetHKCURegistryString("user-id", DeviceIdKey, "DeviceId");
            Assert.Equal("user-id", DeviceIdChecker.GetLocalThenGlobalDeviceId());
        }

        // Job 4
        [Fact]
        public void DeviceIdFallsBackToInstallationId()
        {
            // With neither key present, the installation id is an empty string, not null.
            Assert.Equal(string.Empty, DeviceIdHelper.GetInstallationId(true));

            // Written through the 32-bit registry view (WOW6432Node on 64-bit Windows), where
            // GetInstallationId reads it in this test.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(ToolsKey))
            {
                key.SetValue("InstallationId", "installation-id");
            }
            // Without a stored DeviceId, GetDeviceId falls back to the installation id.
            Assert.Equal("installation-id", DeviceIdHelper.GetDeviceId(true));

            StoreGlobal("global-id", StoredData(machineUuid, 1));
            // Once a machine-wide id exists, it takes precedence over the installation id.
            Assert.Equal("global-id", DeviceIdHelper.GetDeviceId(true));
        }
    }
}
