// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Diagnostics;

/// <summary>
/// A log that takes lines of a <see cref="LogCategory"/>, with or without an exception, as plain text
/// or as a composite format ("{0}") with its arguments. Implementers write the three Write members,
/// IsEnabled, Flush and the sensitive-value members; every level helper is written in terms of them.
/// </summary>
public interface ILog
{
    /// <summary>Identifies this log (a task log's correlation id, or the system log's name).</summary>
    string CorrelationId { get; }

    bool IsEnabled(LogCategory category);

    bool IsTraceEnabled => IsEnabled(LogCategory.Trace);
    bool IsVerboseEnabled => IsEnabled(LogCategory.Verbose);
    bool IsInfoEnabled => IsEnabled(LogCategory.Info);
    bool IsWarnEnabled => IsEnabled(LogCategory.Warning);
    bool IsErrorEnabled => IsEnabled(LogCategory.Error);
    bool IsFatalEnabled => IsEnabled(LogCategory.Fatal);

    /// <summary>Values that must never reach the output as written (passwords, keys): they are masked from then on.</summary>
    void WithSensitiveValues(string[] sensitiveValues);

    void WithSensitiveValue(string sensitiveValue);

    void Write(LogCategory category, string messageText);

    void Write(LogCategory category, Exception error);

    void Write(LogCategory category, Exception? error, string messageText);

    void WriteFormat(LogCategory category, string messageFormat, params object[] args)
        => Write(category, LogFormat.Format(messageFormat, args));

    void WriteFormat(LogCategory category, Exception? error, string messageFormat, params object[] args)
        => Write(category, error, LogFormat.Format(messageFormat, args));

    void Trace(string messageText) => Write(LogCategory.Trace, messageText);
    void Trace(Exception error) => Write(LogCategory.Trace, error);
    void Trace(Exception error, string messageText) => Write(LogCategory.Trace, error, messageText);
    void TraceFormat(string messageFormat, params object[] args) => WriteFormat(LogCategory.Trace, messageFormat, args);
    void TraceFormat(Exception error, string format, params object[] args) => WriteFormat(LogCategory.Trace, error, format, args);

    void Verbose(string messageText) => Write(LogCategory.Verbose, messageText);
    void Verbose(Exception error) => Write(LogCategory.Verbose, error);
    void Verbose(Exception error, string messageText) => Write(LogCategory.Verbose, error, messageText);
    void VerboseFormat(string messageFormat, params object[] args) => WriteFormat(LogCategory.Verbose, messageFormat, args);
    void VerboseFormat(Exception error, string format, params object[] args) => WriteFormat(LogCategory.Verbose, error, format, args);

    void Info(string messageText) => Write(LogCategory.Info, messageText);
    void Info(Exception error) => Write(LogCategory.Info, error);
    void Info(Exception error, string messageText) => Write(LogCategory.Info, error, messageText);
    void InfoFormat(string messageFormat, params object[] args) => WriteFormat(LogCategory.Info, messageFormat, args);
    void InfoFormat(Exception error, string format, params object[] args) => WriteFormat(LogCategory.Info, error, format, args);

    void Warn(string messageText) => Write(LogCategory.Warning, messageText);
    void Warn(Exception error) => Write(LogCategory.Warning, error);
    void Warn(Exception error, string messageText) => Write(LogCategory.Warning, error, messageText);
    void WarnFormat(string messageFormat, params object[] args) => WriteFormat(LogCategory.Warning, messageFormat, args);
    void WarnFormat(Exception error, string format, params object[] args) => WriteFormat(LogCategory.Warning, error, format, args);

    void Error(string messageText) => Write(LogCategory.Error, messageText);
    void Error(Exception error) => Write(LogCategory.Error, error);
    void Error(Exception error, string messageText) => Write(LogCategory.Error, error, messageText);
    void ErrorFormat(string messageFormat, params object[] args) => WriteFormat(LogCategory.Error, messageFormat, args);
    void ErrorFormat(Exception error, string format, params object[] args) => WriteFormat(LogCategory.Error, error, format, args);

    void Fatal(string messageText) => Write(LogCategory.Fatal, messageText);
    void Fatal(Exception error) => Write(LogCategory.Fatal, error);
    void Fatal(Exception error, string messageText) => Write(LogCategory.Fatal, error, messageText);
    void FatalFormat(string messageFormat, params object[] args) => WriteFormat(LogCategory.Fatal, messageFormat, args);
    void FatalFormat(Exception error, string format, params object[] args) => WriteFormat(LogCategory.Fatal, error, format, args);

    /// <summary>Reports how far a long piece of work has come (0-100) with a line saying what it is.</summary>
    void UpdateProgress(int progressPercentage, string messageText);

    void UpdateProgressFormat(int progressPercentage, string messageFormat, params object[] args)
        => UpdateProgress(progressPercentage, LogFormat.Format(messageFormat, args));

    /// <summary>Writes out anything the log still holds.</summary>
    void Flush();
}

/// <summary>The program's own log (as against a task's log).</summary>
public interface ISystemLog : ILog
{
}

static class LogFormat
{
    /// <summary>A format without arguments is taken as written, so that braces in plain text do not throw.</summary>
    public static string Format(string messageFormat, object[]? args)
        => args is { Length: > 0 } ? string.Format(messageFormat, args) : messageFormat;
}
