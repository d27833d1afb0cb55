using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze;

/// <summary>
/// Holds the id of a deployment freeze override as a string, compared without regard to case.
/// </summary>
public class DeploymentFreezeOverrideId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public DeploymentFreezeOverrideId(string value) : base(value)
    {
    }
}
