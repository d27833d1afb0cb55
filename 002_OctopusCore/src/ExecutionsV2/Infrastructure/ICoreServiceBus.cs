/*
 * Publishes events and sends NServiceBus commands, each asynchronously with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.MessageContracts;

namespace Octopus.Core.ExecutionsV2.Infrastructure
{
    public interface ICoreServiceBus
    {
        Task Publish(CalvaDor.MessageContracts.IEvent fact, CancellationToken cancellationToken);
        Task Send(NServiceBus.ICommand command, CancellationToken cancellationToken);
    }
}
