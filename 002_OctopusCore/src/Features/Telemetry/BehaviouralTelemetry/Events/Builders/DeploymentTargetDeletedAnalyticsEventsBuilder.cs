/*
 * Turns a deployment-target-deleted event into at most one analytics event. It converts the
 * deleted machine's endpoint resource with the injected endpoint creator, stamps the event with
 * the clock's current UTC time and returns a one-element list. If the conversion throws
 * MissingMappingException, it returns an empty list, so no event is reported for that target.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class DeploymentTargetDeletedAnalyticsEventsBuilder : IBuildAnalyticsEvents<DeploymentTargetDeletedEvent, DeploymentTargetDeletedAnalyticsEvent>
{
    readonly ICreateEndpointFromEndpointResource endpointCreator;
    readonly IClock clock;

    public DeploymentTargetDeletedAnalyticsEventsBuilder(ICreateEndpointFromEndpointResource endpointCreator, IClock clock)
    {
        this.endpointCreator = endpointCreator;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<DeploymentTargetDeletedAnalyticsEvent>> Build(DeploymentTargetDeletedEvent source, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        try
        {
            // Endpoint conversion comes first because it is the step that can throw
            // MissingMappingException; the analytics event is only built once it succeeds.
            var endpoint = await endpointCreator.Create(source.Machine.Endpoint, cancellationToken);
            return new[]
            {
                new DeploymentTargetDeletedAnalyticsEvent(source.Machine, endpoint, source.Reason, clock.GetUtcTime())
            };
        }
        catch (MissingMappingException)
        {
            // An empty array instead of null lets callers enumerate the result without a null
            // check.
            var items = Array.Empty<DeploymentTargetDeletedAnalyticsEvent>();
            return items;
        }
    }
}
