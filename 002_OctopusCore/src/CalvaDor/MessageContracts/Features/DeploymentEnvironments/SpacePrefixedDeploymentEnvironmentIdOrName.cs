using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Holds the id or the name of a deployment environment prefixed with its space, as
/// "Spaces-1/Environments-2" or "Spaces-1/production", compared without regard to case.
/// </summary>
public class SpacePrefixedDeploymentEnvironmentIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public SpacePrefixedDeploymentEnvironmentIdOrName(string value) : base(value)
    {
    }
}
