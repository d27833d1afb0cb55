using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.ExecutionsV2;

/// <summary>
/// Holds the id of a task log state as a string, compared without regard to case.
/// </summary>
public class TaskLogStateId : CaseInsensitiveStringTinyType, IIdTinyType
{
    /// <summary>
    /// A new, unique id, as each task-log state gets a fresh one.
    /// </summary>
    public TaskLogStateId() : this(Guid.NewGuid().ToString("N"))
    {
    }

    public TaskLogStateId(string value) : base(value)
    {
    }
}
