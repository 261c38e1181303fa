using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Box.Desktop.DeviceId
{
    /// This class is implementing reinstallation/duplication DeviceId detection
    /// Global DeviceId is read from HKLM key and global DeviceData is read from HKLM too
    /// Local data are read from HKCU key
    public class DeviceIdChecker
    {
        // Steps of the process
        private enum Steps
        {
            // generate and save device data into registry
            REGENERATE_DEVICEDATA,

            // generate deviceId and deviceData and save them in registry
            GENERATE_DEVICEID_AND_DEVICEDATA,

            // clear local properties in registry
            CLEAR_LOCAL_DATA
        }

        // Registry location for keeping DeviceId
        private const string DeviceIdRegistryKeyName = @"SOFTWARE\Box\DeviceId";

        // value for DeviceData(JSON stored)
        private const string DeviceDataValueName = "DeviceData";

        // value for DeviceID (DeviceID saved)
        private const string DeviceIdValueName = "DeviceId";

        // tool for registry works
        private readonly DeviceIdCheckerRegistryHandler registryHandler;
        /// <summary>
        /// Receives every log line; each message here is written for diagnosis, never for control
        /// flow.
        /// </summary>
        private readonly DeviceIdCheckerLogger logger;
        /// <summary>
        /// Short error tags collected during a run and reported later by RecordDelayedMetrics;
        /// nothing clears them, so a second run on the same instance adds to the list.
        /// </summary>
        private readonly List<string> errors = new List<string>();

        // is program run as root/admin and saving in machine-wide registry or as user
        private readonly bool runAsRoot;

        // this reads from registry
        private string restoredDeviceId;
        /// <summary>
        /// Set only when a stored DeviceData matched the current one; otherwise stays null and is
        /// logged as "empty".
        /// </summary>
        private DeviceData restoredDeviceData;
        // the generated/current one
        private string newDeviceId;
        /// <summary>
        /// Set when the stored global data has a higher Version than this build produces; metrics
        /// then report a skipped check instead of an id change.
        /// </summary>
        private bool newerVersionFound;

        /// <summary>
        /// The handler is injectable so registry access can be replaced, for example in tests.
        /// </summary>
        public DeviceIdChecker(DeviceIdCheckerLogger loggerImpl,
                               DeviceIdCheckerRegistryHandler handler,
                               bool runAsRoot = true)
        {
            logger = loggerImpl;
            registryHandler = handler;
            this.runAsRoot = runAsRoot;
        }

        public DeviceIdChecker(DeviceIdCheckerLogger loggerImpl,
            bool runAsRoot = true)
            : this(loggerImpl, new DeviceIdCheckerRegistryHandler(), runAsRoot)
        {
        }

        /// <summary>
        /// Returns null when the global value is missing, unreadable or unparsable; callers treat
        /// null as "regenerate".
        /// </summary>
        private DeviceData RestoreGlobalDeviceData()
        {
            try
            {
                string json = registryHandler.ReadHKLMRegistryString(DeviceIdRegistryKeyName, DeviceDataValueName);
                return DeviceData.FromJsonString(json);
            }
            // can be called when it does not exist yet
            catch (DeviceIdCheckerRegistryHandler.RegistryFailure f)
            {
                logger.Info($"Failed reading global DeviceData from registry: {f.Reason}");
            }
            catch (DeviceDataParsingException ex)
            {
                logger.LogException(ex, $"Failed parsing global DeviceData from registry: {ex.Reason}");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Exception while reading global DeviceData from registry.");
            }
            return null;
        }

        /// <summary>
        /// Same contract as RestoreGlobalDeviceData but for the per-user hive.
        /// </summary>
        private DeviceData RestoreLocalDeviceData()
        {
            try
            {
                string json = registryHandler.ReadHKCURegistryString(DeviceIdRegistryKeyName, DeviceDataValueName);
                return DeviceData.FromJsonString(json);
            }
            // can be called when it does not exist yet
            catch (DeviceIdCheckerRegistryHandler.RegistryFailure f)
            {
                logger.Info($"Failed reading local DeviceData from registry: {f.Reason}");
            }
            catch (DeviceDataParsingException ex)
            {
                logger.LogException(ex, $"Failed parsing local DeviceData from registry: {ex.Reason}");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Exception while reading local DeviceData from registry.");
            }
            return null;
        }

        /// <summary>
        /// Writes to HKLM or HKCU depending on runAsRoot; a failure is logged and tagged but not
        /// rethrown, so checking continues.
        /// </summary>
        private void SaveDeviceDataInRegistry(DeviceData deviceData)
        {
            if (deviceData == null)
            {
                logger.Warning("DeviceData not provided. Will not be stored in registry.");
                return;
            }

            try
            {
                string json = deviceData.SerializeToJson();
                if (runAsRoot)
                {
                    registryHandler.SetHKLMRegistryString(json, DeviceIdRegistryKeyName, DeviceDataValueName);
                }
                else
                {
                    registryHandler.SetHKCURegistryString(json, DeviceIdRegistryKeyName, DeviceDataValueName);
                }
                logger.Info($"DeviceData successfully stored in registry: {json}");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Saving DeviceData in registry failed.");
                errors.Add("SaveDeviceData");
            }
        }

        /// <summary>
        /// On failure newDeviceId is reset to null so metrics do not report an id that was never
        /// stored.
        /// </summary>
        private void GenerateAndStoreNewDeviceId()
        {
            logger.Info("Generating new DeviceId.");
            try
            {
                Guid id = Guid.NewGuid();
                // Lowercase "D" format, for example "0f8fad5b-d9cb-469f-a165-70867728950e", so
                // stored ids compare consistently as strings.
                newDeviceId = id.ToString().ToLower();
                if (runAsRoot)
                {
                    registryHandler.SetHKLMRegistryString(newDeviceId, DeviceIdRegistryKeyName, DeviceIdValueName);
                }
                else
                {
                    registryHandler.SetHKCURegistryString(newDeviceId, DeviceIdRegistryKeyName, DeviceIdValueName);
                }
                logger.Info($"New DeviceId generated: \"{newDeviceId}\"");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Failed to generate new DeviceId.");
                errors.Add("SaveDeviceId");
                newDeviceId = null;
            }
        }

        /// <summary>
        /// Virtual so the fingerprint source can be overridden; returns null on any WMI failure,
        /// which aborts PerformChecking.
        /// </summary>
        public virtual DeviceData BuildDeviceData()
        {
            try
            {
                DeviceData deviceData = new DeviceData();
            
                ManagementScope scope = new ManagementScope(string.Format(CultureInfo.InvariantCulture, @"\\{0}\root\CIMV2", "localhost"), null);
                scope.Connect();
                ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (ManagementObject m in searcher.Get())
                    {
                        // Appends the UUID of every returned product instance; with two instances
                        // the stored value is both UUIDs joined without a separator.
                        deviceData.ComputerSystemProductUUID += m["UUID"].ToString();
                    }

                   return deviceData;
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Failed to build DeviceData object");
                errors.Add("BuildDeviceData");
            }
            return null;
        }

        /// <summary>
        /// Static reader usable without a checker instance; any failure, including a missing key,
        /// yields null.
        /// </summary>
        public static string GetGlobalDeviceId()
        {
            try
            {
                DeviceIdCheckerRegistryHandler handler = new DeviceIdCheckerRegistryHandler();
                return handler.ReadHKLMRegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
            }
            catch (Exception)
            {
                // all exceptions mean non-existent deviceId or failure else
                return null;
            }
        }

        /// <summary>
        /// A non-blank per-user id wins; otherwise falls back to the machine-wide id, which may
        /// also be null.
        /// </summary>
        public static string GetLocalThenGlobalDeviceId()
        {
            try
            {
                DeviceIdCheckerRegistryHandler registryHandler = new DeviceIdCheckerRegistryHandler();
                string localDeviceId = registryHandler.ReadHKCURegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
                if(!string.IsNullOrWhiteSpace(localDeviceId))
                {
                    return localDeviceId;
                }
            }
            catch(Exception)
            {
                // all exceptions mean non-existent deviceId or failure else
            }

            return GetGlobalDeviceId();
        }

        // Restore from registry
        private string RestoreGlobalDeviceId()
        {            
            try
            {
                string deviceId = registryHandler.ReadHKLMRegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
                // Blank values count as absent so that they lead to regeneration.
                return string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
            }
            catch (Exception)
            {
                // all exceptions mean non-existent deviceId or failure else
            }
            return null;
        }

        // Restore from registry
        private string RestoreLocalDeviceId()
        {
            try
            {
                string deviceId = registryHandler.ReadHKCURegistryString(DeviceIdRegistryKeyName, DeviceIdValueName);
                return string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
            }
            catch (Exception)
            {
                // all exceptions mean non-existent deviceId or failure else
            }
            return null;
        }

        // Verify whether device id saved
        private bool VerifyDeviceId()
        {
            try
            {
                string id = RestoreGlobalDeviceId();
                if (string.IsNullOrWhiteSpace(id) && !runAsRoot)
                {
                    id = RestoreLocalDeviceId();
                }

                return !string.IsNullOrWhiteSpace(id);
            }
            // exception not being able to verify the device id
            catch (DeviceIdCheckerRegistryHandler.RegistryFailure f)
            {
                logger.Error($"DeviceId verification failed: {f.Reason}");
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Exception while verifing DeviceId");
                return false;
            }

            return false;
        }

        // Restore and validate global deviceId and deviceData
        // returns steps that should be taken, null when following steps to generate new DeviceID and 
        // DeviceData should be taken
        private List<Steps> RestoreAndValidateGlobalProperties(DeviceData currentDeviceData)
        {
            string restoredDeviceIdTmp = RestoreGlobalDeviceId();
            DeviceData restoredDeviceDataTmp = RestoreGlobalDeviceData();
            List<Steps> steps = new List<Steps>();
            // Without a stored id nothing can be kept, whatever the stored data says.
            if (restoredDeviceIdTmp == null)
            {
                return null;
            }

            this.restoredDeviceId = restoredDeviceIdTmp;
            logger.Info("Restored global DeviceId");

            if (restoredDeviceDataTmp == null)
            {
                return null;
            }
            else
            {
                // The == comparison relies on DeviceData's own equality operator; this branch is
                // taken only when versions are equal.
                if (currentDeviceData.Version == restoredDeviceDataTmp.Version)
                {
                    // match, no issue, just stop
                    if (restoredDeviceDataTmp == currentDeviceData)
                    {
                        this.restoredDeviceData = restoredDeviceDataTmp;
                        logger.Info("Restored global DeviceData");
                        // clean local data on local run
                        if (!runAsRoot)
                        {
                            steps.Add(Steps.CLEAR_LOCAL_DATA);
                        }
                        return steps;
                    }
                }
                // newer version found
                else if (currentDeviceData.Version < restoredDeviceDataTmp.Version)
                {
                    logger.Info("Restored data is in newer version");
                    this.newerVersionFound = true;
                    // clean local data on local run
                    if (!runAsRoot)
                    {
                        steps.Add(Steps.CLEAR_LOCAL_DATA);
                    }
                    return steps;
                }
                else
                {
                    // older version, but data matching, update data part in registry
                    // data not matching, regenerate
                    if (restoredDeviceDataTmp == currentDeviceData)
                    {
                        logger.Info("Restored data match but is in older version");
                        if (!runAsRoot)
                        {
                            steps.Add(Steps.CLEAR_LOCAL_DATA);
                        }
                        steps.Add(Steps.REGENERATE_DEVICEDATA);
                        return steps;
                    }
                }
            }

            return null;
        }

        // Restore and validate local deviceId and deviceData
        // returns steps that should be taken, null when following steps to generate new DeviceID and 
        // DeviceData should be taken
        private List<Steps> RestoreAndValidateLocalProperties(DeviceData currentDeviceData)
        {
            string restoredDeviceIdTmp = RestoreLocalDeviceId();
            DeviceData restoredDeviceDataTmp = RestoreLocalDeviceData();
            if (restoredDeviceIdTmp != null)
            {
                this.restoredDeviceId = restoredDeviceIdTmp;
                logger.Info($"Restored local DeviceId");

                if (restoredDeviceDataTmp == currentDeviceData && restoredDeviceDataTmp.Version == currentDeviceData.Version)
                {
                    this.restoredDeviceData = restoredDeviceDataTmp;
                    logger.Info($"Restored local DeviceData");
                    return new List<Steps>();
                }
            }

            return null;
        }

        // Restore and validate id and data
        // if all fine, null is returned
        // otherwise new id and data should be created and saved
        private List<Steps> RestoreAndValidate(DeviceData currentDeviceData)
        {
            List<Steps> steps = RestoreAndValidateGlobalProperties(currentDeviceData);
            if (steps != null)
            {
                return steps;
            }

            if (runAsRoot)
            {
                logger.Info("Restored global data do not match");
                return new List<Steps> { Steps.GENERATE_DEVICEID_AND_DEVICEDATA };
            }

            steps = RestoreAndValidateLocalProperties(currentDeviceData);
            if (steps != null)
            {
                return steps;
            }

            logger.Info("Restored data do not match");
            return new List<Steps> { Steps.GENERATE_DEVICEID_AND_DEVICEDATA };
        }

        // Clear local properties
        private void ClearLocalProperties()
        {
            logger.Info("Clearing local properties");
            // when we are in local part and global data does not match
            registryHandler.DeleteHKCURegistry(DeviceIdRegistryKeyName);
        }

        /// <summary>
        /// Order matters: build the fingerprint, decide steps, apply them, then verify.
        /// Verification can still create an id if every earlier write failed.
        /// </summary>
        public void PerformChecking()
        {
            DeviceData currentDeviceData = BuildDeviceData();
            if (currentDeviceData == null)
            {
                logger.Error("DeviceData not generated. Aborting DeviceId checking.");
                return;
            }

            // restore and validate data
            List<Steps> steps = RestoreAndValidate(currentDeviceData);
            logger.Info("Checking DeviceData.");
            logger.Info($"DeviceData read from registry: {(restoredDeviceData != null ? restoredDeviceData.SerializeToJson() : "empty")}");
            logger.Info($"Generated DeviceData: {(currentDeviceData != null ? currentDeviceData.SerializeToJson() : "empty")}");

            // take needed actions(generated proper values if necessary)
            foreach (Steps step in steps)
            {
                switch (step)
                {
                    case Steps.CLEAR_LOCAL_DATA:
                        ClearLocalProperties();
                        break;
                    case Steps.GENERATE_DEVICEID_AND_DEVICEDATA:
                        // Data is written before the id, so a reader that finds an id also finds
                        // its matching fingerprint.
                        SaveDeviceDataInRegistry(currentDeviceData);
                        GenerateAndStoreNewDeviceId();
                        break;
                    case Steps.REGENERATE_DEVICEDATA:
                        SaveDeviceDataInRegistry(currentDeviceData);
                        break;
                }
            }

            // verify saved data
            if (!VerifyDeviceId())
            {
                logger.Error("DeviceId verification failed. Generating new one.");
                GenerateAndStoreNewDeviceId();
            }
        }

        // Entry point for checking
        public void CheckDeviceId()
        {
            logger.Info("Starting DeviceId generator.");

            // get global mutex
            bool mutexIsNew = false;
            // Grants Everyone full control so that elevated and non-elevated processes can open
            // the same mutex.
            MutexAccessRule mutexRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                    MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(mutexRule);

            using (Mutex mutex = new Mutex(false, @"Global\{com.box.deviceId}",
                out mutexIsNew, securitySettings))
            {
                bool needToCloseMutex = false;
                try
                {
                    try
                    {
                        needToCloseMutex = mutex.WaitOne(Timeout.Infinite, false);
                        if (!needToCloseMutex)
                        {
                            // inform about errors
                            logger.Error("Failed to get global mutex handle.");
                            // record error
                            errors.Add("GlobalMutexError");
                            return;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still owned by this thread after the exception, so
                        // it must be released in finally.
                        needToCloseMutex = true;
                    }

                    logger.Info("Global mutex obtained. Start checking.");
                    PerformChecking();
                }
                catch (Exception ex)
                {
                    logger.Error("Exception during DeviceId checking.");
                    logger.LogException(ex);
                    errors.Add("UnknownError");
                }
                finally
                {
                    if (needToCloseMutex)
                    {
                        // Released only when owned; releasing an unowned mutex would throw.
                        mutex.ReleaseMutex();
                    }
                }
            }
        } 

        // Record metrics that werent evaluated during run, this must be called before any sync is done
        public void RecordDelayedMetrics(DeviceIdCheckerMetrics metricsCollector)
        {
            foreach (string error in this.errors)
            {
                metricsCollector.RecordDeviceIdGeneratorError(error);
            }

            // newer version of device data found
            if (newerVersionFound)
            {
                metricsCollector.RecordCheckSkippedNewerVersionFound();
            }
            // check whether new device id was generated
            else if (newDeviceId != null)
            {
                // we have new device id written, but no value was restored
                if (restoredDeviceId == null)
                {
                    metricsCollector.RecordNewDeviceIdCreated();
                }
                // there was some value restored, but is different from the new one
                else if (restoredDeviceId != newDeviceId)
                {
                    metricsCollector.RecordDeviceIdChanged(restoredDeviceId);
                }
            }
        }
    }
}
