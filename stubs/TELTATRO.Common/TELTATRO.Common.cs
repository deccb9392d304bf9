/*
 * STAND-IN for the maker's TELTATRO.Common logging library, which no package registry serves.
 * It holds only the members the Blicks code calls: the two logger interfaces, LogMetaData, the
 * log-entry and exception types that NoOpErrorLogger's signatures name, and the short call forms
 * the code uses on an IErrorLogger, which hand on LogMetaData.None. It is not the real library.
 */
namespace TELTATRO.Common.Logging
{
    /// <summary>Context attached to a log entry; <see cref="None"/> carries none.</summary>
    public sealed class LogMetaData
    {
        public static readonly LogMetaData None = new();
    }

    /// <summary>The error log: errors and warnings.</summary>
    public interface IErrorLogger
    {
        void AddToErrorLog(string simpleErrorMessage, LogMetaData logMetaData);
        void AddToErrorLog(Exception ex, string extraDebuggingInfo, LogMetaData logMetaData);
        void AddWarningToErrorLog(string warningMessage, LogMetaData logMetaData);
    }

    /// <summary>The system (event) log: trace messages.</summary>
    public interface IEventLogger
    {
        void AddToSystemLog(string traceMessage, LogMetaData logMetaData);
    }

    /// <summary>The short forms the code calls on an <see cref="IErrorLogger"/>.</summary>
    public static class ErrorLoggerExtensions
    {
        /// <summary>
        /// An error logger that is also an <see cref="IEventLogger"/> takes the message into its
        /// system log; one that is not has no system log, so the message is dropped.
        /// </summary>
        public static void AddToSystemLog(this IErrorLogger logger, string traceMessage)
            => (logger as IEventLogger)?.AddToSystemLog(traceMessage, LogMetaData.None);

        public static void AddToErrorLog(this IErrorLogger logger, string simpleErrorMessage)
            => logger.AddToErrorLog(simpleErrorMessage, LogMetaData.None);

        public static void AddToErrorLog(this IErrorLogger logger, Exception ex, string extraDebuggingInfo)
            => logger.AddToErrorLog(ex, extraDebuggingInfo, LogMetaData.None);

        public static void AddWarningToErrorLog(this IErrorLogger logger, string warningMessage)
            => logger.AddWarningToErrorLog(warningMessage, LogMetaData.None);
    }
}

namespace TELTATRO.Common.Logging.LogEntryTypes
{
    public sealed class ObjectEventLog { }

    public sealed class TraceEventLog { }
}

namespace TELTATRO.Common.ErrorHandling.Exceptions
{
    public class GeneralServiceException : Exception { }

    public class SimpleFriendlyException : Exception { }

    public class SimpleMessageServiceException : Exception { }
}
