namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// When an action runs, given how the actions before it went.
/// </summary>
public enum ExecutionActionCondition
{
    Success,
    Failure,
    Always,
    Variable,
    VariableExpression
}
