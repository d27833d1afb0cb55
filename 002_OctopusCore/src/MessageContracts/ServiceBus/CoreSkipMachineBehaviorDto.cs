namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Whether a deployment skips deployment targets that are unavailable, as the messages carry it.
/// </summary>
public enum CoreSkipMachineBehaviorDto
{
    None,
    SkipUnavailableMachines
}
