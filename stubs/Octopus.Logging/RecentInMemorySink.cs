// Stand-in for the Octopus.Logging library (outside code that no registry here serves): written from this program's calls.
using Serilog.Core;
using Serilog.Events;

namespace Octopus.Logging;

/// <summary>
/// Keeps the most recent log events of the process in memory (the oldest go once the sink is
/// full), so the server's own log can be shown without reading the log files.
/// </summary>
public class RecentInMemorySink : ILogEventSink
{
    public const int Capacity = 500;

    public static RecentInMemorySink Instance { get; } = new();

    readonly Queue<LogEvent> events = new();
    readonly Lock sync = new();

    public bool IsEmpty
    {
        get
        {
            lock (sync)
                return events.Count == 0;
        }
    }

    public void Emit(LogEvent logEvent)
    {
        lock (sync)
        {
            events.Enqueue(logEvent);
            while (events.Count > Capacity)
                events.Dequeue();
        }
    }

    /// <summary>The events kept, oldest first, copied so that logging can go on while they are read.</summary>
    public IReadOnlyList<LogEvent> GetRecentLogs()
    {
        lock (sync)
            return events.ToArray();
    }
}
