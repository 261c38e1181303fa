/*
 * Classifies an IOException by comparing its HResult with fixed codes for disk full, aborted
 * connection and sharing violation.
 */
using System.IO;
using System.Reflection;

namespace Box.Utilities.IO
{
    public static class IOExceptionExtensions
    {
        private const int ERROR_HANDLE_DISK_FULL_HRESULT = -2147024857;
        private const int ERROR_DISK_FULL_HRESULT = -2147024784;
        private const int CONNECTION_ABORTED_HRESULT = -2146232800;
        private const int ERROR_SHARING_VIOLATION_HRESULT = -2147024864;

        public static int GetHResult(this IOException ex)
        {
            // Reads HResult through reflection with both public and non-public binding flags, so
            // the lookup finds the property whatever its accessibility.
            return (int)typeof(IOException).GetProperty("HResult", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(ex, null);
        }

        public static bool IsDiskFullError(this IOException ex)
        {
            // Two distinct codes both count as disk full, so a match on either returns true.
            return (ex.GetHResult() == ERROR_HANDLE_DISK_FULL_HRESULT ||
                ex.GetHResult() == ERROR_DISK_FULL_HRESULT);
        }

        public static bool IsConnectionAborted(this IOException ex)
        {
            return (ex.GetHResult() == CONNECTION_ABORTED_HRESULT);
        }

        public static bool IsFileInUse(this IOException ex)
        {
            return (ex.GetHResult() == ERROR_SHARING_VIOLATION_HRESULT);
        }

    }
}
