/*
 * Abstract sink for device-id outcomes and errors. Each method gets the caller's file path from
 * the compiler, and RecordDeviceIdChanged also receives the previous id.
 */
using System.Runtime.CompilerServices;

namespace Box.Desktop.DeviceId
{
    public abstract class DeviceIdCheckerMetrics
    {
        public abstract void RecordNewDeviceIdCreated([CallerFilePath] string filePath = null);

        public abstract void RecordDeviceIdChanged(string oldDeviceId, [CallerFilePath] string filePath = null);

        public abstract void RecordDeviceIdGeneratorError(string errorInfo, [CallerFilePath] string filePath = null);

        public abstract void RecordCheckSkippedNewerVersionFound([CallerFilePath] string filePath = null);
    }
}
