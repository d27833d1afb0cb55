/*
 * Adapts an NServiceBus pipeline context to ICommandSender, so a command is sent through the
 * context of the message being handled. The cancellation token is accepted but not passed on.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class ExecutionsMessageContextCommandSender : ICommandSender
    {
        readonly IPipelineContext context;

        public ExecutionsMessageContextCommandSender(IPipelineContext context)
        {
            this.context = context;
        }

        public async Task Send(ICommand command, SendOptions options, CancellationToken cancellationToken)
        {
            await context.Send(command, options);
        }
    }
}
