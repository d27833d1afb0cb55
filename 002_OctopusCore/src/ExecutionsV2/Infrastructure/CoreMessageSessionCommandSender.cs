/*
 * Adapts ICoreMessageSession to ICommandSender, so CoreServiceBus can hand NServiceBusDispatcher a
 * sender that passes the command, options and token straight to the core session.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.ExecutionsV2.Infrastructure
{
    public class CoreMessageSessionCommandSender : ICommandSender
    {
        readonly ICoreMessageSession coreMessageSession;

        public CoreMessageSessionCommandSender(ICoreMessageSession coreMessageSession)
        {
            this.coreMessageSession = coreMessageSession;
        }

        public async Task Send(ICommand command, SendOptions options, CancellationToken cancellationToken)
        {
            await coreMessageSession.Send(command, options, cancellationToken);
        }
    }
}
