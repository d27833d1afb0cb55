/*
 * Provides two deprecation services backed by in-memory inputs. The configuration source awaits a
 * shared lazily computed configuration, and the usage tracker records each reported usage as a
 * service-bus event added to a message list that the caller passes in and can read afterwards.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Model.Deprecations;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientDeprecationsConfigurationSource(IAsyncLazy<DeprecationsConfiguration> deprecationsConfiguration) : IDeprecationsConfigurationSource
{
    public async Task<DeprecationsConfiguration>
        GetDeprecationsConfiguration(CancellationToken cancellationToken)
    {
        return await deprecationsConfiguration.Value(cancellationToken);
    }
}

public class ResilientDeprecationUsageTracker(List<IMessage> messages) : IDeprecationUsageTracker
{
    public async Task TrackUsage(DeprecationUsageId id, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Each call appends another event, even for an id that was already tracked.
        messages.Add(new DeprecationUsedServiceBusEvent(id.Value));
    }
}
