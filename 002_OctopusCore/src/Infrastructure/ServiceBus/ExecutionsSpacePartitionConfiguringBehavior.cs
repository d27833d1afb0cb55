using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus;
using NServiceBus.Pipeline;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Infrastructure.ServiceBus;

/// <summary>
/// Ensures the right parts of the Storage.Executions database are available when processing messages intended for other spaces.
/// - If a message does not have a SpaceId, we use all partitions.
/// - If a message does has a SpaceId, we use just that partition, plus the shared partition.
/// </summary>
public class ExecutionsSpacePartitionConfiguringBehavior : Behavior<IIncomingLogicalMessageContext>
{
    public override async Task Invoke(IIncomingLogicalMessageContext context, System.Func<Task> next)
    {
        // IRunOnAllSpaces wins even when the message also carries a SpaceId, and no SpaceId is
        // stored in the extensions in that case.
        if (context.Message.Instance is IRunOnAllSpaces)
        {
            context.Builder.GetRequiredService<SpacePartitionsDefinitionFactory>().ConfigureForAllSpacesPartition();
        }
        else
        {
            // The message's own SpaceId takes precedence; the header is only a fallback when the
            // message lacks one or it is null.
            var spaceId = (context.Message.Instance as IHaveSpaceId)?.SpaceId ??
                          context.Headers.GetValueOrDefault("SpaceId").ToSpaceId();
            if (spaceId != null)
            {
                context.Builder.GetRequiredService<SpacePartitionsDefinitionFactory>().ConfigureSpecificSpacePartitionDefinition(spaceId);
                // Storing the SpaceId in the extensions lets SpaceIdPropagationBehavior copy it
                // onto any message sent while handling this one.
                context.Extensions.Set("SpaceId", spaceId);
            }
        }
        
        // Partitions are configured before next() so the handler's scope already sees them when it
        // resolves storage.
        await next().ConfigureAwait(false);
    }
}
