/*
 * Writes the Shell's log lines to the console: system traces go to standard output as given, and
 * errors and warnings go to standard error with a prefix; the log metadata is not written.
 */
using TELTATRO.Common.Logging;

namespace TELTATRO.Blicks.Shell;

/// <summary>The Shell's logger: every system, warning and error line to the console.</summary>
internal sealed class ConsoleLogger : IErrorLogger, IEventLogger
{
    public void AddToSystemLog(string traceMessage, LogMetaData logMetaData) => Console.WriteLine(traceMessage);

    public void AddToErrorLog(string simpleErrorMessage, LogMetaData logMetaData) => Console.Error.WriteLine("error: " + simpleErrorMessage);

    /// <summary>
    /// The exception's ToString text follows the extra info, so its type, message and stack trace
    /// appear too.
    /// </summary>
    public void AddToErrorLog(Exception ex, string extraDebuggingInfo, LogMetaData logMetaData) => Console.Error.WriteLine($"error: {extraDebuggingInfo} {ex}");

    public void AddWarningToErrorLog(string warningMessage, LogMetaData logMetaData) => Console.Error.WriteLine("warning: " + warningMessage);
}
