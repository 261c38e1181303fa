/*
 * Starts a local Python server and waits until port 443 accepts connections. It then checks that
 * NetworkState reports a connection while the server runs and none once it is killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Box.Utilities.Connectivity;
using Xunit;

namespace Tests
{
    public class NetworkStateTests
    {
        // Job 7: true while the account service stand-in answers "pong", false once it is stopped.
        // Needs stubs/account-service/setup.sh to have run.
        [Fact]
        public void ConnectionIsAvailableOnlyWhileThePingServerRuns()
        {
            // The script path is resolved four levels up from the test binaries' folder, so it
            // depends on the build output layout.
            string server = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/account-service/server.py"));
            using (Process process = Process.Start(new ProcessStartInfo("python3", $"\"{server}\"") { UseShellExecute = false }))
            {
                try
                {
                    WaitForPort(443);
                    Assert.True(NetworkState.GetIsInternetConnectionAvailable());
                }
                finally
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }

            Assert.False(NetworkState.GetIsInternetConnectionAvailable());
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals, about ten seconds. If the port never opens it
        /// returns silently, leaving the next assertion to fail.
        /// </summary>
        private static void WaitForPort(int port)
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
