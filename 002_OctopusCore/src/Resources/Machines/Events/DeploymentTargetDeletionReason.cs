namespace Octopus.Core.Resources.Machines.Events;

/// <summary>
/// Records where a deployment target deletion came from, as the member summaries describe.
/// </summary>
public enum DeploymentTargetDeletionReason
{
    /// <summary>
    /// Deletion request made via an API call.
    /// </summary>
    Api,
    /// <summary>
    /// Deletion request made from an execution script (Dispose).
    /// </summary>
    Script,
    /// <summary>
    /// Deletion request originated from the dynamic infrastructure lifecycle phases (Acquire/Dispose).
    /// </summary>
    DynamicInfrastructureLifecycleManagement,
}
