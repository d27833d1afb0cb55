namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// When a step runs, given how the steps before it went.
/// </summary>
public enum ExecutionStepCondition
{
    Success,
    Failure,
    Always,
    Variable,
    VariableExpression,
    AlwaysRun,
    EvenIfFailedOrCancelled
}
