/*
 * Turns a TenantIsDisabledChangedEvent into a TenantIsDisabledChangedAnalyticsEvent and posts it
 * to the Amplitude analytics service. It runs on the message bus endpoint. Both the build step and
 * the post step sit inside one try block, so a failure in either one only produces a warning.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Tenants.Rules.WhenTenantIsDisabledIsChanged
{
    [Endpoint(EndpointNames.MessageBusEndpoint)]
    public class SendAnalyticsForTenantIsDisabledStateChangedEvent : IEventuallyHandleEvent<TenantIsDisabledChangedEvent>
    {
        readonly IBuildAnalyticsEvents<TenantIsDisabledChangedEvent, TenantIsDisabledChangedAnalyticsEvent> analyticsEventBuilder;
        readonly ILogger logger;
        readonly IAmplitudeAnalyticsService analyticsService;

        public SendAnalyticsForTenantIsDisabledStateChangedEvent(
            IBuildAnalyticsEvents<TenantIsDisabledChangedEvent, TenantIsDisabledChangedAnalyticsEvent> analyticsEventBuilder,
            IAmplitudeAnalyticsService analyticsService,
            ILogger logger)
        {
            this.analyticsEventBuilder = analyticsEventBuilder;
            this.logger = logger;
            this.analyticsService = analyticsService;
        }

        /// <summary>
        /// Building must finish before posting, because the post sends the object that the builder
        /// returns. The cancellation token is passed to both calls.
        /// </summary>
        public async Task Handle(TenantIsDisabledChangedEvent tenantIsDisabledChangedEvent, CancellationToken cancellationToken)
        {
            try
            {
                var analyticsEvent = await analyticsEventBuilder.Build(tenantIsDisabledChangedEvent, cancellationToken);
                await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to send telemetry event");
            }
        }
    }
}
