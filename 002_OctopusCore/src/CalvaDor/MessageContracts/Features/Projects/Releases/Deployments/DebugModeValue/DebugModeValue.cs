using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;

/// <summary>
/// The debug mode asked for a deployment or runbook run, as the name of the mode, compared without
/// regard to case.
/// </summary>
public class DebugModeValue : CaseInsensitiveStringTinyType
{
    public DebugModeValue(string value) : base(value)
    {
    }
}
