/*
 * Converts a change to a tenant's disabled flag into one analytics event. The event records who
 * performed the change, the tenant, the space and the current UTC time from the injected clock.
 * Build reads no stores, so it always returns exactly one event.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class TenantIsDisabledChangedAnalyticsEventsBuilder: IBuildAnalyticsEvents<TenantIsDisabledChangedEvent, TenantIsDisabledChangedAnalyticsEvent>
    {
        private readonly IClock clock;
        public TenantIsDisabledChangedAnalyticsEventsBuilder(IClock clock)
        {
            this.clock = clock;
        }
        
        public async Task<IReadOnlyList<TenantIsDisabledChangedAnalyticsEvent>> Build(TenantIsDisabledChangedEvent source, CancellationToken cancellationToken)
        {
            // Awaits an already completed task only so the method stays async. The token is never
            // checked for cancellation.
            await Task.FromResult(cancellationToken);
            return new[] { new TenantIsDisabledChangedAnalyticsEvent(source.PerformedBy, source.TenantId, source.SpaceId, clock.GetUtcTime()) };
        }
    }
}
