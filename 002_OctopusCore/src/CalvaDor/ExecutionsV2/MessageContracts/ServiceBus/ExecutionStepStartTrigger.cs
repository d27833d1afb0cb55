namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// When a step starts relative to the step before it.
/// </summary>
public enum ExecutionStepStartTrigger
{
    StartAfterPrevious,
    StartWithPrevious,
    Wait,
    WithPredecessor,
    StepStarting,
    StepStartedSuccessfully
}
