using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a external interruption as a string, compared without regard to case.
/// </summary>
public class ExternalInterruptionId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ExternalInterruptionId(string value) : base(value)
    {
    }
}
