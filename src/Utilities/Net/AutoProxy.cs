using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Box.Utilities.Net
{
    // This class is a cloned low level version of the proxy logic used in .net native HttpWebRequest/System.Net.HttpClient
    public sealed class AutoProxy : IWebProxy
    {
        [NonSerialized]
        private ICredentials m_credentials;

        public AutoProxy()
        {
            // Proxy authentication defaults to the current user's network credentials.
            m_credentials = CredentialCache.DefaultNetworkCredentials;

            // Read the IE proxy configuration.
            ProxyConfig = WinHttpUtils.GetCurrentUserIEProxyConfig();
        }

        public ICredentials Credentials { get => m_credentials; set => m_credentials = value; }

        private IEProxyConfig ProxyConfig { get; set; }

        public Uri GetProxy(Uri destination)
        {
            // Each call resolves again, which may evaluate the PAC script.
            return GetWebProxy(destination).GetProxy(destination);
        }

        public bool IsBypassed(Uri host)
        {
            return GetWebProxy(host).IsBypassed(host);
        }

        /// <summary>
        /// Example: "p1:8080;p2:8080" becomes "p1:8080". Entries can be separated by ';' or ' '.
        /// </summary>
        private static string GetFirstProxy(string proxyListString)
        {
            string returnValue = proxyListString;

            string[] proxyArray = proxyListString.Split(new char[] { ';', ' ' });

            if (proxyArray.Length != 0)
            {
                returnValue = proxyArray[0];
            }

            return returnValue;
        }

        private IWebProxy GetWebProxy(Uri destination)
        {
            // Only a configured AutoConfigUrl takes the WinHTTP path. With AutoDetect alone, the
            // system proxy is used.
            if (ProxyConfig != null && !string.IsNullOrEmpty(ProxyConfig.AutoConfigUrl))
            {
                // There was an Auto-Config URL. Some configuration options may
                //  require the Automatic Proxy discovery. Try and get a new 
                //  ProxyInfo for this connection.
                IWebProxy webProxy = GetWebProxyAuto(destination);

                if (webProxy != null)
                {
                    return webProxy;
                }
            }

            // EmptyWebProxy makes a null system proxy mean direct connections.
            return WebRequest.GetSystemWebProxy() ?? new EmptyWebProxy();
        }

        private IWebProxy GetWebProxyAuto(Uri destination)
        {
            // Returns null when WinHTTP gives no proxy list, and the caller then falls back to the
            // system proxy.
            WebProxy returnProxy = null;
            string proxyListString = null;

            SafeInternetHandle httpSession = null;
            try
            {
                // Open a new WinHttpSessionHandle without storing it for future use.
                httpSession = UnsafeNclNativeMethods.WinHttp.WinHttpOpen(null,
                    UnsafeNclNativeMethods.WinHttp.AccessType.DefaultProxy,
                    null,
                    null,
                    0);
                if (httpSession != null && !httpSession.IsInvalid)
                {
                    WinHttpUtils.GetProxies(httpSession,
                        destination.ToString(),
                        ProxyConfig.AutoDetect,
                        ProxyConfig.AutoConfigUrl,
                        out proxyListString);
                }
            }
            finally
            {
                if (httpSession != null && !httpSession.IsInvalid)
                {
                    httpSession.Close();
                }
            }

            if (!string.IsNullOrEmpty(proxyListString))
            {
                // Since the proxyListString could contain a number of proxy server URIs, parse out the first one
                //  so that we can parse it with the WebProxy class.   
                string firstProxyServerUri = GetFirstProxy(proxyListString);
                returnProxy = new WebProxy(firstProxyServerUri);
            }

            return returnProxy;
        }
    }

    // This class is similar to the internal System.Net.EmptyWebProxy, used by WebRequest.GetSystemWebProxy for Unix
    // It is cloned since we can't access the internal one from PAL and it is needed for the AutoProxy class above
    internal sealed class EmptyWebProxy : IWebProxy
    {
        [NonSerialized]
        private ICredentials m_credentials;

        public ICredentials Credentials { get => m_credentials; set => m_credentials = value; }

        /// <summary>
        /// Returning the destination itself and bypassing every host means connections go direct.
        /// </summary>
        public Uri GetProxy(Uri destination)
        {
            return destination;
        }

        public bool IsBypassed(Uri host)
        {
            return true;
        }
    }

    // This class is cloned from the private System.Net.IEProxyConfig
    internal sealed class IEProxyConfig
    {
        public bool AutoDetect;
        public string AutoConfigUrl;
        public string Proxy;
        public string ProxyBypass;
    }

    // This class is the returned SafeHandle from our WinHTTP p/invoke calls.
    // It's cloned from the System.Net.Internals.SafeInternetHandle class.
    internal sealed class SafeInternetHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        // Constructor for creating an empty SafeHandle.
        public SafeInternetHandle() : base(true) { }

        // WinHttpCloseHandle is the release / close routine from our p/invoke interop call.
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // ReleaseHandle runs once, through Close or finalization.
            return UnsafeNclNativeMethods.WinHttp.WinHttpCloseHandle(this.handle);
        }
    }

    // This class is cloned from the private System.Net.WinHttpUtils
    internal static class WinHttpUtils
    {
        internal static IEProxyConfig GetCurrentUserIEProxyConfig()
        {
            // Starts zeroed so the finally block frees only the strings WinHTTP actually
            // allocated.
            UnsafeNclNativeMethods.WinHttp.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG proxyConfig = default;

            // Makes the finally block a constrained region, so the native strings are freed even
            // on asynchronous exceptions.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                if (UnsafeNclNativeMethods.WinHttp.WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig))
                {
                    // The strings are copied into managed memory before the finally block frees
                    // the native buffers.
                    return new IEProxyConfig
                    {
                        Proxy = (proxyConfig.Proxy == IntPtr.Zero) ? null : Marshal.PtrToStringUni(proxyConfig.Proxy),
                        ProxyBypass = (proxyConfig.ProxyBypass == IntPtr.Zero) ? null : Marshal.PtrToStringUni(proxyConfig.ProxyBypass),
                        AutoConfigUrl = (proxyConfig.AutoConfigUrl == IntPtr.Zero) ? null : Marshal.PtrToStringUni(proxyConfig.AutoConfigUrl),
                        AutoDetect = proxyConfig.AutoDetect
                    };
                }
            }
            finally
            {
                if (proxyConfig.Proxy != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(proxyConfig.Proxy);
                }
                if (proxyConfig.ProxyBypass != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(proxyConfig.ProxyBypass);
                }
                if (proxyConfig.AutoConfigUrl != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(proxyConfig.AutoConfigUrl);
                }
            }

            // Null on failure. GetWebProxy then skips the auto-config path.
            return null;
        }

        internal static void GetProxies(
            SafeInternetHandle session,
            string destination,
            bool autoDetect,
            string autoConfigUrl,
            out string proxyListString)
        {
            proxyListString = null;

            UnsafeNclNativeMethods.WinHttp.WINHTTP_AUTOPROXY_OPTIONS proxyForUriOptions = default;

            // Let WinHTTP send the user's credentials automatically if downloading the PAC file is challenged
            proxyForUriOptions.AutoLogonIfChallenged = true;

            // Auto-detect and a config URL can both be set, and their flags are combined.
            if (autoDetect)
            {
                // Automatically detect settings.
                proxyForUriOptions.Flags |= UnsafeNclNativeMethods.WinHttp.AutoProxyFlags.AutoDetect;

                // WINHTTP_AUTO_DETECT_TYPE_DHCP: Use DHCP to locate the proxy.
                // WINHTTP_AUTO_DETECT_TYPE_DNS_A: If DHCP fails, use DNS to locate the proxy.
                proxyForUriOptions.AutoDetectFlags =
                    UnsafeNclNativeMethods.WinHttp.AutoDetectType.Dhcp
                    | UnsafeNclNativeMethods.WinHttp.AutoDetectType.DnsA;
            }

            if (!String.IsNullOrEmpty(autoConfigUrl))
            {
                proxyForUriOptions.AutoConfigUrl = autoConfigUrl;
                proxyForUriOptions.Flags |= UnsafeNclNativeMethods.WinHttp.AutoProxyFlags.AutoProxyConfigUrl;
            }

            // Call WinHTTP to make the request.
            WinHttpGetProxyForUrl(
                session,
                destination,
                ref proxyForUriOptions,
                out proxyListString
            );
        }

        private static bool WinHttpGetProxyForUrl(
            SafeInternetHandle session,
            string destination,
            ref UnsafeNclNativeMethods.WinHttp.WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions,
            out string proxyListString)
        {
            proxyListString = null;

            bool success = false;

            // Stays zeroed if the call fails, and FreeHGlobal on IntPtr.Zero does nothing, so the
            // finally block is harmless either way.
            UnsafeNclNativeMethods.WinHttp.WINHTTP_PROXY_INFO proxyInfo = default;

            RuntimeHelpers.PrepareConstrainedRegions();

            try
            {
                success = UnsafeNclNativeMethods.WinHttp.WinHttpGetProxyForUrl(
                    session,
                    destination,
                    ref autoProxyOptions,
                    out proxyInfo
                );

                if (success)
                {
                    // The list may hold several proxies. GetFirstProxy picks one of them.
                    proxyListString = Marshal.PtrToStringUni(proxyInfo.Proxy);
                }
            }
            finally
            {
                // We need to free these strings because they get allocated by WinHTTP for each request even if we reuse the same session handle.
                Marshal.FreeHGlobal(proxyInfo.Proxy);
                Marshal.FreeHGlobal(proxyInfo.ProxyBypass);
            }

            return success;
        }
    }
}
