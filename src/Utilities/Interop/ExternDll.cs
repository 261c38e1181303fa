namespace Box.Utilities.Interop
{
    public static class ExternDll
    {
        /// <summary>
        /// Shared library name used by the WTS P/Invoke declarations.
        /// </summary>
        public const string Wtsapi32 = "Wtsapi32.dll";

        /// <summary>
        /// Shared library name used by the window style P/Invoke declarations.
        /// </summary>
        public const string User32 = "user32.dll";
    }
}
