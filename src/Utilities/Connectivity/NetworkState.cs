/*
 * Reports internet reachability by downloading a fixed ping endpoint and returns true only when
 * the body is exactly "pong". Each failure sleeps the calling thread, then doubles a static delay
 * shared by all callers.
 */
using System;
using System.Threading;
using Bgp;

namespace Box.Utilities.Connectivity
{
    public static class NetworkState
    {
        private const string Url = "https://account.service.example/ping";
        private static int currentSleepTimeMs = DEFAULT_SLEEP_MS;
        private const int DEFAULT_SLEEP_MS = 10;
        private const int MAX_SLEEP_MS = 30000;

        public static bool GetIsInternetConnectionAvailable()
        {
            string content;

            using (var client = new ExtendedWebClient())
            {
                try
                {
                    content = client.DownloadString(Url);
                }
                catch(Exception ex)
                {
                    Logging.LogException(ex, Logging.GetModuleAndMethodName(), Logging.LogLevel.Debug);

                    // dumb exponential backoff for poorly connected networks
                    Thread.Sleep(currentSleepTimeMs);

                    // Starting at 10 ms the sleeps run 10, 20, 40 ms and so on; doubling 20480
                    // gives 40960, which is clamped to 30000.
                    currentSleepTimeMs *= 2;
                    if (currentSleepTimeMs > MAX_SLEEP_MS)
                    {
                        currentSleepTimeMs = MAX_SLEEP_MS;
                    }

                    return false;
                }
            }

            // Any completed download resets the backoff, even when the body is not "pong".
            currentSleepTimeMs = DEFAULT_SLEEP_MS;

            Logging.Log($"Message received: {content}", Logging.LogLevel.Debug);
            return content == "pong";
        }
    }
}
