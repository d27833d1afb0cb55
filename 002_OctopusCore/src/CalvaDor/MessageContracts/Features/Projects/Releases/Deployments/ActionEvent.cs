using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Published when one action of a deployment or runbook run has finished. Failed tells a failed
/// action from a successful one; DeploymentTargetId is null when the action ran on a worker or on
/// the server.
/// </summary>
[MessageContract]
public abstract class ActionEvent : IEvent
{
    protected ActionEvent(bool failed, string? actionId, string? actionType, ProjectId projectId, CorrelationId correlationId, MachineId? deploymentTargetId)
    {
        Failed = failed;
        ActionId = actionId;
        ActionType = actionType;
        ProjectId = projectId;
        CorrelationId = correlationId;
        DeploymentTargetId = deploymentTargetId;
    }

    public bool Failed { get; }

    public string? ActionId { get; }

    public string? ActionType { get; }

    public ProjectId ProjectId { get; }

    public CorrelationId CorrelationId { get; }

    public MachineId? DeploymentTargetId { get; }
}

/// <summary>
/// An action of a deployment has finished.
/// </summary>
[MessageContract]
public class DeploymentActionEvent : ActionEvent
{
    public DeploymentActionEvent(bool failed, DeploymentId deploymentId, string? actionId, string? actionType, ProjectId projectId, CorrelationId correlationId, MachineId? deploymentTargetId)
        : base(failed, actionId, actionType, projectId, correlationId, deploymentTargetId)
    {
        DeploymentId = deploymentId;
    }

    public DeploymentId DeploymentId { get; }
}

/// <summary>
/// An action of a runbook run has finished. The run is named by its id string, the key runs are
/// stored under.
/// </summary>
[MessageContract]
public class RunbookRunActionEvent : ActionEvent
{
    public RunbookRunActionEvent(bool failed, Runbooks.RunbookRuns.RunbookRunId runbookRunId, string? actionId, string? actionType, ProjectId projectId, CorrelationId correlationId, MachineId? deploymentTargetId)
        : base(failed, actionId, actionType, projectId, correlationId, deploymentTargetId)
    {
        RunbookRunId = runbookRunId.Value;
    }

    public string RunbookRunId { get; }
}
