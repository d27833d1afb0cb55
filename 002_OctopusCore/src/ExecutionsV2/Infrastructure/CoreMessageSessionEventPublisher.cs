/*
 * Publishes an event through ICoreMessageSession with caller-supplied options and token.
 * CoreServiceBus creates one per publish, after setting options that tie the message to the
 * current SQL transaction.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.MessageContracts;

namespace Octopus.Core.ExecutionsV2.Infrastructure
{
    public class CoreMessageSessionEventPublisher
    {
        readonly ICoreMessageSession coreMessageSession;

        public CoreMessageSessionEventPublisher(ICoreMessageSession coreMessageSession)
        {
            this.coreMessageSession = coreMessageSession;
        }

        public async Task Publish(CalvaDor.MessageContracts.IEvent fact, PublishOptions options, CancellationToken cancellationToken)
        {
            await coreMessageSession.Publish(fact, options, cancellationToken);
        }
    }
}
