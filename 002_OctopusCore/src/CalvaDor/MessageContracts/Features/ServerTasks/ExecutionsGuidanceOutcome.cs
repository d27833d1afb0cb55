namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// The guidance an operator gave on a failed execution, as the executions read it: fail it, retry
/// it, carry on as if it succeeded, or leave the machine out of the step. It is stored by name, so
/// a name must not change.
/// </summary>
public enum ExecutionsGuidanceOutcome
{
    Fail,
    Retry,
    Proceed,
    ExcludeMachineFromRunningTheStep,
    Abort,
    Excluded,
    Rerun,
    Resolved,
    Rollback,
    Restart,
}
