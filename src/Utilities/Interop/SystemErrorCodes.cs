/*
 * Error codes kept as signed 32-bit constants, so they compare directly with int values without
 * casts.
 */
namespace Box.Utilities.Interop
{
    public static class SystemErrorCodes
    {
        public const int ERROR_DISK_FULL = -2147024784;
        public const int ERROR_HANDLE_DISK_FULL = -2147024857;
        public const int ERROR_CONNECTION_ABORTED = -2146232800;
        public const int ERROR_FILE_LOCKED = -2147024864;
    }
}
