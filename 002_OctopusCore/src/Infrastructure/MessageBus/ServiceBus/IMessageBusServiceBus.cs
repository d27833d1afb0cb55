/*
 * Contract for publishing events on the message bus, with optional extra headers.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public interface IMessageBusServiceBus
{
    Task Publish(IEvent fact, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken);
    /// <summary>
    /// Default overload passes an empty header set, so only the implementation's own headers are
    /// added.
    /// </summary>
    Task Publish(IEvent fact, CancellationToken cancellationToken)
    {
        return Publish(fact, new Dictionary<string, string>(), cancellationToken);
    }
}
