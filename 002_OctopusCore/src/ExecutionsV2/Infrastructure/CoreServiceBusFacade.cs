/*
 * Guards the core service bus behind the ServiceBusIsActive flag. When active, Publish and Send
 * pass through to CoreServiceBus. When inactive, both return a completed task and the message is
 * dropped without an error. The flag is read once in the constructor, so each facade keeps the
 * value it saw for its whole lifetime.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.MessageContracts;

namespace Octopus.Core.ExecutionsV2.Infrastructure
{
    public class CoreServiceBusFacade : ICoreServiceBus
    {
        private readonly CoreServiceBus coreServiceBus;
        private readonly bool isActive;

        public CoreServiceBusFacade(CoreServiceBus coreServiceBus, Core.Infrastructure.ServiceBus.ServiceBusIsActive serviceBusIsActive)
        {
            this.coreServiceBus = coreServiceBus;
            isActive = serviceBusIsActive.Value;
        }

        public Task Publish(CalvaDor.MessageContracts.IEvent fact, CancellationToken cancellationToken)
        {
            return isActive
                ? coreServiceBus.Publish(fact, cancellationToken)
                : Task.CompletedTask;
        }

        public Task Send(NServiceBus.ICommand command, CancellationToken cancellationToken)
        {
            return isActive
                ? coreServiceBus.Send(command, cancellationToken)
                : Task.CompletedTask;
        }
    }
}
