/*
 * Before the rest of the incoming pipeline runs, a message that carries a space id has that id
 * applied to the SpacePartitionsDefinitionFactory in its service scope, so later steps see that
 * space's partitions. Other messages pass straight through.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.Pipeline;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class CoreSpacePartitionConfiguringBehavior : Behavior<IIncomingLogicalMessageContext>
    {
        public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
        {
            if (context.Message.Instance is IHaveSpaceId messageWithSpace)
            {
                var spacePartitionFactory = context.Builder.GetRequiredService<SpacePartitionsDefinitionFactory>();
                spacePartitionFactory.ConfigureSpecificSpacePartitionDefinition(messageWithSpace.SpaceId);
            }

            await next().ConfigureAwait(false);
        }
    }
}
