// Stand-in for the agent's contract library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Tentacle.Contracts;

/// <summary>
/// Names one script run on an agent; the agent keys the run's workspace and log by it. Two tickets
/// with the same id (compared without regard to case) name the same run.
/// </summary>
public class ScriptTicket : IEquatable<ScriptTicket>
{
    public ScriptTicket(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) throw new ArgumentException("A script ticket needs an id.", nameof(taskId));
        TaskId = taskId;
    }

    public string TaskId { get; }

    public static ScriptTicket Create(string taskId) => new(taskId);

    public bool Equals(ScriptTicket? other) =>
        other is not null && string.Equals(TaskId, other.TaskId, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => Equals(obj as ScriptTicket);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(TaskId);

    public static bool operator ==(ScriptTicket? left, ScriptTicket? right) => Equals(left, right);
    public static bool operator !=(ScriptTicket? left, ScriptTicket? right) => !Equals(left, right);

    public override string ToString() => TaskId;
}
