using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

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

    /// <summary>The same id, read as the id of a runbook run.</summary>
    public RunbookRunId ToRunbookRunId() => new(Value);
}
