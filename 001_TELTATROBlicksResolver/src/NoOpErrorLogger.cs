/*
 * Accepts every system-log, error-log and warning call from both logging interfaces and discards
 * it, because each method body is empty. The class holds no fields, so no call changes anything or
 * depends on earlier calls, and calls may come in any order. Code that must log can call it
 * unconditionally without checking whether a real logger exists.
 */
using System;
using System.Collections.Generic;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Logging.LogEntryTypes;

namespace TELTATRO.Blicks.Resolver;

/// <summary>
/// Shared no-op implementation of <see cref="IErrorLogger"/> + <see cref="IEventLogger"/>.
/// Every method is a silent discard. Used as the default logger when
/// <see cref="ResolverOptions.Logger"/> is <see langword="null"/>.
/// </summary>
public sealed class NoOpErrorLogger : IErrorLogger, IEventLogger
{
    /// <summary>
    /// Shared instance for callers to reuse instead of constructing new ones; with no fields, every
    /// instance behaves identically.
    /// </summary>
    public static readonly NoOpErrorLogger Instance = new();

    /// <summary>
    /// None of the system-log overloads reads its arguments, so null messages, tags or metadata are
    /// accepted without validation or exceptions.
    /// </summary>
    public void AddToSystemLog(ObjectEventLog objectEventLog) { }
    public void AddToSystemLog(TraceEventLog traceEventLog) { }
    public void AddToSystemLog(string traceMessage, IEnumerable<string> tags) { }
    public void AddToSystemLog(string traceMessage, string correlationID, IEnumerable<string> tags) { }
    public void AddToSystemLog(string traceMessage, string correlationID, string tenantCode, IEnumerable<string> tags) { }
    public void AddToSystemLog(string traceMessage, LogMetaData logMetaData) { }

    /// <summary>
    /// These overloads also ignore every argument, so an exception passed in is neither inspected
    /// nor rethrown and its stack trace is lost.
    /// </summary>
    public void AddToErrorLog(string friendlyErrorDescription, string suggestedAction,
        string correlationID, string tenantCode, IEnumerable<string> tags) { }
    public void AddToErrorLog(Exception ex, string friendlyErrorDescription, string suggestedAction,
        string correlationID, string tenantCode, IEnumerable<string> tags) { }
    public void AddToErrorLog(Exception ex, string correlationID, string tenantCode, IEnumerable<string> tags) { }
    public void AddToErrorLog(Exception ex, object associatedObject,
        string correlationID, string tenantCode, IEnumerable<string> tags) { }
    public void AddToErrorLog(GeneralServiceException ex,
        string correlationID, string tenantCode, IEnumerable<string> tags) { }

    /// <summary>
    /// The overloads taking log metadata follow the same pattern; extra debugging text, associated
    /// objects and stack-trace strings are dropped unread.
    /// </summary>
    public void AddToErrorLog(Exception ex, LogMetaData logMetaData) { }
    public void AddToErrorLog(Exception ex, string extraDebuggingInfo, LogMetaData logMetaData) { }
    public void AddToErrorLog(Exception ex, object associatedObject, LogMetaData logMetaData) { }
    public void AddToErrorLog(Exception ex, object associatedObject, string extraDebuggingInfo, LogMetaData logMetaData) { }
    public void AddToErrorLog(GeneralServiceException ex, LogMetaData logMetaData) { }
    public void AddToErrorLog(GeneralServiceException ex, string extraDebuggingInfo, LogMetaData logMetaData) { }
    public void AddToErrorLog(SimpleFriendlyException ex, LogMetaData logMetaData) { }
    public void AddToErrorLog(SimpleFriendlyException ex, string extraDebuggingInfo, LogMetaData logMetaData) { }
    public void AddToErrorLog(SimpleMessageServiceException ex, LogMetaData logMetaData) { }
    public void AddToErrorLog(SimpleMessageServiceException ex, string extraDebuggingInfo, LogMetaData logMetaData) { }
    public void AddToErrorLog(string simpleErrorMessage, LogMetaData logMetaData) { }
    public void AddToErrorLog(string simpleErrorMessage, string stackTrace, LogMetaData logMetaData) { }
    public void AddToErrorLog(string simpleErrorMessage, string stackTrace, object associatedObject, LogMetaData logMetaData) { }
    /// <summary>
    /// Warnings are discarded exactly like errors, so this logger keeps no record of either.
    /// </summary>
    public void AddWarningToErrorLog(string warningMessage, LogMetaData logMetaData) { }
    public void AddWarningToErrorLog(string warningMessage, object associatedObject, LogMetaData logMetaData) { }
}
