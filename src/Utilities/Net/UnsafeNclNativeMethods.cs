/*
 * Declares the WinHTTP calls and structures that find a proxy for a URL. A session from
 * WinHttpOpen goes, with WINHTTP_AUTOPROXY_OPTIONS, to WinHttpGetProxyForUrl, which fills
 * WINHTTP_PROXY_INFO. WinHttpGetIEProxyConfigForCurrentUser reads the user's own settings. The
 * struct layouts must match WinHTTP's field for field.
 */
using System;
using System.Runtime.InteropServices;

namespace Box.Utilities.Net
{
    // The WinHTTP imports that AutoProxy calls. It stands in AutoProxy's own namespace so that the
    // compiler does not pick System.dll's internal type of the same name.
    internal static class UnsafeNclNativeMethods
    {
        internal static class WinHttp
        {
            internal enum AccessType
            {
                /// <summary>
                /// These numbers are passed to WinHTTP unchanged, so they must keep their values.
                /// </summary>
                DefaultProxy = 0,
                NoProxy = 1,
                NamedProxy = 3,
                AutomaticProxy = 4
            }

            /// <summary>
            /// The bits combine: AutoDetect | AutoProxyConfigUrl = 3 asks for both detection and
            /// the configured script.
            /// </summary>
            [Flags]
            internal enum AutoProxyFlags
            {
                AutoDetect = 1,
                AutoProxyConfigUrl = 2
            }

            /// <summary>
            /// Dhcp | DnsA = 3 lets detection try both DHCP and DNS.
            /// </summary>
            [Flags]
            internal enum AutoDetectType
            {
                Dhcp = 1,
                DnsA = 2
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
            {
                /// <summary>
                /// A bool inside a struct marshals as a four-byte Win32 BOOL by default, which
                /// keeps the pointers that follow at the offsets WinHTTP uses.
                /// </summary>
                public bool AutoDetect;
                /// <summary>
                /// These fields are native wide-string pointers, not managed strings, and are read
                /// with Marshal.PtrToStringUni.
                /// </summary>
                public IntPtr AutoConfigUrl;
                public IntPtr Proxy;
                public IntPtr ProxyBypass;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_AUTOPROXY_OPTIONS
            {
                public AutoProxyFlags Flags;
                public AutoDetectType AutoDetectFlags;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string AutoConfigUrl;
                /// <summary>
                /// No managed code sets these private fields, so they stay zero. They must remain,
                /// so that AutoLogonIfChallenged sits at the offset WinHTTP expects.
                /// </summary>
                private IntPtr lpvReserved;
                private int dwReserved;
                public bool AutoLogonIfChallenged;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct WINHTTP_PROXY_INFO
            {
                public AccessType AccessType;
                public IntPtr Proxy;
                public IntPtr ProxyBypass;
            }

            /// <summary>
            /// SetLastError lets a failure's code be read with Marshal.GetLastWin32Error right
            /// after a call fails.
            /// </summary>
            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern SafeInternetHandle WinHttpOpen(string userAgent, AccessType accessType,
                string proxyName, string proxyBypass, int flags);

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool WinHttpCloseHandle(IntPtr httpSession);

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig);

            /// <summary>
            /// When the call returns true, proxyInfo holds the access type and native pointers to
            /// the proxy and bypass lists chosen for url.
            /// </summary>
            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool WinHttpGetProxyForUrl(SafeInternetHandle session, string url,
                ref WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions, out WINHTTP_PROXY_INFO proxyInfo);
        }
    }
}
