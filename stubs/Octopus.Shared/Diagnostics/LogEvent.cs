// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Diagnostics;
using Octopus.Shared.Util;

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

public static class ExceptionExtensions
{
    /// <summary>The message of the exception and of each inner one, with the stack traces unless asked not to.</summary>
    public static string PrettyPrint(this Exception error, bool printStackTrace = true)
    {
        var builder = new System.Text.StringBuilder();
        var current = error.UnpackFromContainers();
        var depth = 0;
        while (current != null)
        {
            if (depth > 0) builder.AppendLine("--Inner Exception--");
            builder.AppendLine(current.Message);
            if (current is AggregateException aggregate && aggregate.InnerExceptions.Count > 1)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    builder.AppendLine(inner.PrettyPrint(printStackTrace));
                break;
            }
            if (printStackTrace && current.StackTrace != null)
            {
                builder.Append(current.GetType().FullName).AppendLine(":");
                builder.AppendLine(current.StackTrace);
            }
            current = current.InnerException;
            depth++;
        }
        return builder.ToString().TrimEnd();
    }
}
