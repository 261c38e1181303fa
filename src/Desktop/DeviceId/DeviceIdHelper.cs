/*
 * Resolves an identifier for this install. It first tries the device id from the user hive, then
 * from the machine hive. If neither yields one, it falls back to the installation id from the
 * tools location, read through the 32-bit view in the hive chosen by isPerMachine.
 */
using System;
using Microsoft.Win32;


namespace Box.Desktop.DeviceId
{
    public static class DeviceIdHelper
    {
        private const string BoxToolsRegistryLocation = @"Software\Box\Box Tools";
        private const string InstallationIdRegistryKey = "InstallationId";

        public static string GetDeviceId(bool isPerMachine)
        {
            string deviceId = DeviceIdChecker.GetLocalThenGlobalDeviceId();
            // Only null triggers the fallback; both device-id lookups return null when their
            // registry reads fail.
            if(deviceId != null)
            { 
                return deviceId;
            }

            Bgp.Logging.Warning("Could not get DeviceId, using InstallationId instead", false);
            return GetInstallationId(isPerMachine);
        }

        public static string GetInstallationId(bool isPerMachine)
        {
            string installationId;
            RegistryHive hive =  isPerMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            if (new Box.Utilities.Util.RegistryUtilities().GetValue(Tuple.Create(hive, RegistryView.Registry32, BoxToolsRegistryLocation, InstallationIdRegistryKey), out installationId))
            {
                return installationId;
            }

            Bgp.Logging.Warning("Could not get installation id", false);
            // An empty string, not null, signals that no id was found, so callers must test for
            // empty.
            return String.Empty;
        }
    }
}
