namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// What an execution does with deployment targets that are unavailable when it starts: nothing
/// special (they fail the step), or skip them.
/// </summary>
public enum SkipMachineBehavior
{
    None,
    SkipUnavailableMachines
}
