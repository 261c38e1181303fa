/*
 * Main builds a DeviceIdChecker with a console logger, runs CheckDeviceId, and only then passes a
 * metrics sink through RecordDelayedMetrics, which reports what the check found. It then prints
 * the device id and whether an internet connection is available.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Box.Desktop.DeviceId;
using Box.Utilities.Connectivity;

namespace Example
{
    /// <summary>
    /// Runs the DeviceId check machine-wide, or per user with --user, and prints what it found.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each override ignores stop and the file, line and member the compiler fills in, printing
        /// only the level and the message. LogException prints the exception's type and message but
        /// not its stack trace.
        /// </summary>
        private class ConsoleLogger : DeviceIdCheckerLogger
        {
            public override void Debug(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null) => Console.WriteLine($"Debug: {message}");

            public override void Info(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null) => Console.WriteLine($"Info: {message}");

            public override void Warning(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null) => Console.WriteLine($"Warning: {message}");

            public override void Error(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null) => Console.WriteLine($"Error: {message}");

            public override void LogException(Exception ex, string message = null, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null) => Console.WriteLine($"Exception: {message} {ex.GetType()}: {ex.Message}");
        }

        /// <summary>
        /// Turns each metric into one console line. The compiler-filled filePath is not printed.
        /// </summary>
        private class ConsoleMetrics : DeviceIdCheckerMetrics
        {
            public override void RecordNewDeviceIdCreated([CallerFilePath] string filePath = null) => Console.WriteLine("Metric: new DeviceId created");

            public override void RecordDeviceIdChanged(string oldDeviceId, [CallerFilePath] string filePath = null) => Console.WriteLine($"Metric: DeviceId changed from {oldDeviceId}");

            public override void RecordDeviceIdGeneratorError(string errorInfo, [CallerFilePath] string filePath = null) => Console.WriteLine($"Metric: error {errorInfo}");

            public override void RecordCheckSkippedNewerVersionFound([CallerFilePath] string filePath = null) => Console.WriteLine("Metric: check skipped, newer version found");
        }

        public static void Main(string[] args)
        {
            // Trace output also reaches the console, so messages written to Trace, as Bgp.Logging
            // writes them, appear beside the checker's lines.
            Trace.Listeners.Add(new ConsoleTraceListener());
            // --user anywhere among the arguments selects the per-user check. Any other argument
            // is ignored.
            bool perUser = Array.IndexOf(args, "--user") >= 0;

            // The flag here means machine-wide, so it is the negation of perUser. GetDeviceId
            // below gets the same value, so the printed id comes from the scope that was just
            // checked.
            DeviceIdChecker checker = new DeviceIdChecker(new ConsoleLogger(), !perUser);
            checker.CheckDeviceId();
            checker.RecordDelayedMetrics(new ConsoleMetrics());

            Console.WriteLine($"DeviceId: {DeviceIdHelper.GetDeviceId(!perUser)}");
            Console.WriteLine($"Internet connection available: {NetworkState.GetIsInternetConnectionAvailable()}");
        }
    }
}
