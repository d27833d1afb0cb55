/*
 * Records use of a deprecated feature reported by process execution. It wraps the event's raw
 * identifier in a DeprecationUsageId and hands it to the deprecation usage tracker, under a
 * tracing activity linked from the message headers.
 */
using System.Threading.Tasks;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Deprecations;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using NServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenADeprecationIsUsed;

[Endpoint("CoreEndpoint")]
public class TrackDeprecationUsage : IHandleMessages<DeprecationUsedServiceBusEvent>
{
    readonly IDeprecationUsageTracker deprecationUsageTracker;

    public TrackDeprecationUsage(IDeprecationUsageTracker deprecationUsageTracker)
    {
        this.deprecationUsageTracker = deprecationUsageTracker;
    }
    
    public async Task Handle(DeprecationUsedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle DeprecationUsedServiceBusEvent");

        // The message context's cancellation token is passed through, so the tracking call stops
        // if message handling is cancelled.
        await deprecationUsageTracker.TrackUsage(new DeprecationUsageId(message.DeprecationUsageId), context.CancellationToken);
    }
}
