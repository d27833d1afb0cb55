using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id, in the core model, of what a process execution runs: a deployment id or a runbook run id.
/// </summary>
public class ModellingExecutionId : CaseSensitiveStringTinyType
{
    public ModellingExecutionId(string value) : base(value)
    {
    }

    /// <summary>The same id, read as the id of a deployment.</summary>
    public DeploymentId ToDeploymentId() => new(Value);
}
