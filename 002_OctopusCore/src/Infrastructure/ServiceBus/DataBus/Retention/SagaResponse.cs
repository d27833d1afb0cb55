using NServiceBus;
namespace Octopus.Core.Infrastructure.ServiceBus.DataBus.Retention;

/// <summary>
/// Messages holds both commands and events; any entry that is neither is never sent or published.
/// </summary>
public record SagaResponse(bool IsComplete, object[] Messages)
{
    // The sagas build their responses with these argument names.
    public SagaResponse(bool complete, IEnumerable<object> toSend) : this(complete, toSend.ToArray()) { }

    /// <summary>
    /// Each call re-filters Messages, so these sequences are evaluated lazily on every enumeration.
    /// </summary>
    public IEnumerable<IEvent> Events => Messages.OfType<IEvent>();
    public IEnumerable<ICommand> Commands => Messages.OfType<ICommand>();
}
