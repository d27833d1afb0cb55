using Octopus.TinyTypes;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

/// <summary>
/// The id a deployment tool is known by in a step's command, compared without regard to case.
/// </summary>
public class DeploymentToolId : CaseInsensitiveStringTinyType
{
    public DeploymentToolId(string value) : base(value)
    {
    }
}
