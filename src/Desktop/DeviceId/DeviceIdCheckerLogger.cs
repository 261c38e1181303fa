/*
 * Abstract logging contract with one method per severity plus one for exceptions. Callers pass
 * only a message and, for exceptions, the exception. The compiler fills in the calling file, line
 * and member name for each call.
 */
using System;
using System.Runtime.CompilerServices;

namespace Box.Desktop.DeviceId
{
    public abstract class DeviceIdCheckerLogger
    {
        /// <summary>
        /// Single-value marker placed between the message and the caller-info parameters. A stray
        /// extra argument, such as a second string, cannot convert to it, so it cannot silently
        /// overwrite filePath or lineNumber.
        /// </summary>
        public enum ArgStop
        {
            Stop
        }

        public abstract void Debug(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null);

        public abstract void Info(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null);

        public abstract void Warning(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null);

        public abstract void Error(string message, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null);

        /// <summary>
        /// The message is optional, so an exception can be logged without any added context text.
        /// </summary>
        public abstract void LogException(Exception ex, string message = null, ArgStop stop = ArgStop.Stop, [CallerFilePath] string filePath = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerName = null);
    }
}
