namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Something that went without activity for longer than it was allowed: how long it was allowed
/// and how far past that it went.
/// </summary>
public interface IWasUnresponsive
{
    NodaTime.Duration TimeoutDuration { get; }
    NodaTime.Duration OverdueDuration { get; }
}
