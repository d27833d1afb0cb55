// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Diagnostics;
using Octopus.Shared.Security.Masking;

namespace Octopus.Shared.Diagnostics;

/// <summary>
/// A log of the program's own (as against a task's): each line, masked, becomes a
/// <see cref="LogEvent"/> that goes to the appenders of <see cref="Log"/>. Subclasses send the
/// events elsewhere by overriding <see cref="WriteEvent"/> (a window's text box, for example).
/// </summary>
public class SystemLog : ISystemLog
{
    readonly object gate = new();
    string[] sensitiveValues = Array.Empty<string>();

    public SystemLog(string? correlationId = null)
    {
        CorrelationId = string.IsNullOrWhiteSpace(correlationId) ? "system" : correlationId;
    }

    public string CorrelationId { get; }

    public virtual bool IsEnabled(LogCategory category) => true;

    public void WithSensitiveValues(string[] values)
    {
        lock (gate) sensitiveValues = sensitiveValues.Concat(values.Where(v => !string.IsNullOrEmpty(v))).Distinct().ToArray();
    }

    public void WithSensitiveValue(string sensitiveValue) => WithSensitiveValues(new[] { sensitiveValue });

    public void Write(LogCategory category, string messageText) => Write(category, null, messageText);

    public void Write(LogCategory category, Exception error) => Write(category, error, error.Message);

    public void Write(LogCategory category, Exception? error, string messageText)
    {
        if (!IsEnabled(category)) return;
        WriteEvent(new LogEvent(CorrelationId, category, Mask(messageText ?? string.Empty), error));
    }

    public void UpdateProgress(int progressPercentage, string messageText)
        => WriteEvent(new LogEvent(CorrelationId, LogCategory.Progress, Mask(messageText ?? string.Empty), null, progressPercentage));

    public void WarnFormat(string messageFormat, params object[] args)
        => Write(LogCategory.Warning, args is { Length: > 0 } ? string.Format(messageFormat, args) : messageFormat);

    public void Error(Exception error) => Write(LogCategory.Error, error);

    /// <summary>Where the events go: by default, to the appenders of the program's logs.</summary>
    protected virtual void WriteEvent(LogEvent logEvent) => Log.Dispatch(logEvent);

    public virtual void Flush() => Log.FlushAppenders();

    string Mask(string text)
    {
        string[] values;
        lock (gate) values = sensitiveValues;
        if (values.Length == 0) return text;
        var mask = new SensitiveDataMask();
        mask.MaskInstancesOf(values);
        return mask.ApplyTo(text) ?? string.Empty;
    }
}
