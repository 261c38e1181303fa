using System;
using System.Diagnostics;
using System.Reflection;

namespace Bgp
{
    /// <summary>
    /// Writes one line per call, with the time, the level and the text, to Trace.
    /// </summary>
    public static class Logging
    {
        public enum LogLevel
        {
            Err,
            Warning,
            Debug
        }

        public static void Log(string message, LogLevel level)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }

        public static void Debug(string message)
        {
            Log(message, LogLevel.Debug);
        }

        public static void Error(string message)
        {
            Log(message, LogLevel.Err);
        }

        /// <summary>
        /// With includeStackTrace the current stack trace is appended to the message.
        /// </summary>
        public static void Warning(string message, bool includeStackTrace)
        {
            Log(includeStackTrace ? $"{message} {Environment.StackTrace}" : message, LogLevel.Warning);
        }

        public static void LogException(Exception ex, string message, LogLevel level)
        {
            Log($"{message} {ex.GetType()}: {ex.Message} {ex.StackTrace}", level);
        }

        /// <summary>
        /// The calling method's module and name, for example
        /// "Utilities.dll NetworkState.GetIsInternetConnectionAvailable".
        /// </summary>
        public static string GetModuleAndMethodName()
        {
            MethodBase method = new StackFrame(1).GetMethod();
            return $"{method.Module.Name} {method.DeclaringType.Name}.{method.Name}";
        }
    }
}
