using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// The priority asked for a deployment or runbook run, as the name of a <see cref="PriorityMode"/>,
/// compared without regard to case.
/// </summary>
public class PriorityModeValue : CaseInsensitiveStringTinyType
{
    public PriorityModeValue(string value) : base(value)
    {
    }
}
