namespace CalvaDor.MessageContracts.Features.DeploymentTargets;

/// <summary>
/// Which tasks of a deployment target to list: those of deployments or those of runbook runs.
/// </summary>
public enum DeploymentTargetTaskType
{
    Deployment,
    Runbook
}
