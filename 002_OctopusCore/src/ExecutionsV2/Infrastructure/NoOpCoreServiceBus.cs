/*
 * ICoreServiceBus implementation whose Publish and Send return at once without doing anything, so
 * every event and command given to it is dropped.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

public class NoOpCoreServiceBus : ICoreServiceBus
{
    public async Task Publish(CalvaDor.MessageContracts.IEvent fact, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    public async Task Send(ICommand command, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
