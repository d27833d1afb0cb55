using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds a runbook name as a string, compared without regard to case.
/// </summary>
public class RunbookName : CaseInsensitiveStringTinyType
{
    public RunbookName(string value) : base(value)
    {
    }
}
