/*
 * Checks native-facing helpers by their observable results: AutoProxy's proxy choice under
 * different environment variables, the user name WTSQuerySessionInformation gives for a session,
 * and the server process id of a named pipe.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Box.Utilities.Interop;
using Box.Utilities.Net;
using Xunit;

namespace Tests
{
    public class NativeStandInTests
    {
        private static readonly Uri Destination = new Uri("http://www.example.com/");

        // Job 8: an auto-config URL takes the WinHTTP path; without one the system proxy is used.
        [Fact]
        public void AutoProxyUsesAutoConfigThenSystemProxy()
        {
            // These variables are process-wide, so the finally block clears all three whatever
            // happens, leaving other tests unaffected.
            try
            {
                Environment.SetEnvironmentVariable("WINHTTP_AUTO_CONFIG_URL", "http://config.example/proxy.pac");
                // Of this semicolon-separated list, only the first entry, p1:8080, is expected as
                // the proxy.
                Environment.SetEnvironmentVariable("WINHTTP_PAC_PROXY", "p1:8080;p2:8080");
                AutoProxy proxy = new AutoProxy();
                Assert.Equal(new Uri("http://p1:8080/"), proxy.GetProxy(Destination));
                Assert.False(proxy.IsBypassed(Destination));

                // Without the auto-config URL, AutoProxy falls back to http_proxy. With that
                // cleared too, GetProxy returns the destination itself, meaning no proxy.
                Environment.SetEnvironmentVariable("WINHTTP_AUTO_CONFIG_URL", null);
                Environment.SetEnvironmentVariable("http_proxy", "http://system:3128");
                Assert.Equal(new Uri("http://system:3128/"), new AutoProxy().GetProxy(Destination));
                Environment.SetEnvironmentVariable("http_proxy", null);
                Assert.Equal(Destination, new AutoProxy().GetProxy(Destination));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINHTTP_AUTO_CONFIG_URL", null);
                Environment.SetEnvironmentVariable("WINHTTP_PAC_PROXY", null);
                Environment.SetEnvironmentVariable("http_proxy", null);
            }
        }

        // Job 12: the session's user name.
        [Fact]
        public void SessionUserNameIsTheCurrentUser()
        {
            Assert.True(NativeMethods.WTSQuerySessionInformation(IntPtr.Zero, 1, WTSInfoClass.WTSUserName, out IntPtr buffer, out uint bytes));
            try
            {
                Assert.Equal(Environment.UserName, Marshal.PtrToStringAnsi(buffer));
            }
            finally
            {
                // Memory from the query goes back through WTSFreeMemory, even when the assertion
                // fails.
                NativeMethods.WTSFreeMemory(buffer);
            }
        }

        // Job 12: the process that serves the other end of a pipe.
        [Fact]
        public void PipeServerProcessIdIsThisProcess()
        {
            // A random name keeps concurrent runs from colliding on the pipe.
            string name = Guid.NewGuid().ToString("N");
            using (NamedPipeServerStream server = new NamedPipeServerStream(name))
            using (NamedPipeClientStream client = new NamedPipeClientStream(name))
            {
                // Times out after 5000 ms instead of hanging if the pipe cannot be reached.
                client.Connect(5000);
                // Server and client live in this process, so the server's id must be this
                // process's id.
                Assert.True(NativeMethods.GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out uint serverProcessId));
                Assert.Equal((uint)Process.GetCurrentProcess().Id, serverProcessId);
            }
        }
    }
}
