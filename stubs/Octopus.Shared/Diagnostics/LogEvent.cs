// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Diagnostics;

namespace Octopus.Shared.Diagnostics;

/// <summary>One line of a task log as it goes to the appenders: whose log, what kind, the (masked) text, any error and progress.</summary>
public class LogEvent
{
    public LogEvent(string correlationId, LogCategory category, string messageText, Exception? error, int progressPercentage = 0)
        : this(correlationId, category, messageText, error, DateTimeOffset.UtcNow, progressPercentage)
    {
    }

    public LogEvent(string correlationId, LogCategory category, string messageText, Exception? error, DateTimeOffset occurred, int progressPercentage = 0)
    {
        CorrelationId = correlationId;
        Category = category;
        MessageText = messageText;
        Error = error;
        Occurred = occurred;
        ProgressPercentage = progressPercentage;
    }

    public string CorrelationId { get; }
    public LogCategory Category { get; }
    public string MessageText { get; }
    public Exception? Error { get; }
    public DateTimeOffset Occurred { get; }
    public int ProgressPercentage { get; }
}
