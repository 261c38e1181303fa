/*
 * Each member's value is its position, from WTSInitialProgram = 0 to WTSIsRemoteSession = 29, and
 * that number goes to the native call unchanged. Inserting, removing or reordering members changes
 * which information is requested.
 */
namespace Box.Utilities.Interop
{
    /// <summary>
    /// The WTS_INFO_CLASS values that WTSQuerySessionInformation takes, in Windows' order.
    /// </summary>
    public enum WTSInfoClass
    {
        WTSInitialProgram = 0,
        WTSApplicationName,
        WTSWorkingDirectory,
        WTSOEMId,
        WTSSessionId,
        /// <summary>
        /// Value 5. The tests query this class for the current session and compare the result with
        /// Environment.UserName.
        /// </summary>
        WTSUserName,
        WTSWinStationName,
        WTSDomainName,
        WTSConnectState,
        WTSClientBuildNumber,
        WTSClientName,
        WTSClientDirectory,
        WTSClientProductId,
        WTSClientHardwareId,
        WTSClientAddress,
        WTSClientDisplay,
        WTSClientProtocolType,
        WTSIdleTime,
        WTSLogonTime,
        WTSIncomingBytes,
        WTSOutgoingBytes,
        WTSIncomingFrames,
        WTSOutgoingFrames,
        WTSClientInfo,
        WTSSessionInfo,
        WTSSessionInfoEx,
        WTSConfigInfo,
        WTSValidationInfo,
        WTSSessionAddressV4,
        WTSIsRemoteSession
    }
}
