namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Whether a deployment or runbook run jumps the task queue. Undefined is the default value and
/// is read as Normal; DeferToLifecycle takes the priority its lifecycle gives.
/// </summary>
public enum PriorityMode
{
    Undefined,
    Normal,
    Priority,
    DeferToLifecycle
}
