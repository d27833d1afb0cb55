using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.ExecutionsV2;

/// <summary>
/// Holds the id of a task log state as a string, compared without regard to case.
/// </summary>
public class TaskLogStateId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public TaskLogStateId(string value) : base(value)
    {
    }
}
