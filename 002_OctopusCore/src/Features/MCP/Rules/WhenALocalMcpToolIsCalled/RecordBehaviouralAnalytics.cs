/*
 * Turns each local MCP tool call event into a behavioural analytics event and posts it to the
 * Amplitude analytics service. The handler copies the six event fields unchanged, adds a UTC
 * timestamp from the injected clock, and sends the single event as a one-element batch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MCP.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.MCP.Rules.WhenALocalMcpToolIsCalled
{
    [Endpoint("MessageBusEndpoint")]
    public class RecordBehaviouralAnalytics : IEventuallyHandleEvent<LocalMcpToolCalledEvent>
    {
        private readonly IAmplitudeAnalyticsService amplitudeAnalyticsService;
        private readonly IClock clock;
        public RecordBehaviouralAnalytics(IAmplitudeAnalyticsService amplitudeAnalyticsService, IClock clock)
        {
            this.amplitudeAnalyticsService = amplitudeAnalyticsService;
            this.clock = clock;
        }

        public async Task Handle(LocalMcpToolCalledEvent mcpToolCalledEvent, CancellationToken cancellationToken)
        {
            // The timestamp is read when this handler runs, not when the tool call happened, so
            // any delay in delivering the event shows up in the recorded time.
            var analyticsEvent = new LocalMcpToolCalledAnalyticsEvent(
                                     mcpToolCalledEvent.PerformedBy,
                                     mcpToolCalledEvent.McpServerVersion,
                                     mcpToolCalledEvent.ControllerName,
                                     mcpToolCalledEvent.ActionName,
                                     mcpToolCalledEvent.ClientName,
                                     mcpToolCalledEvent.ClientVersion,
                                     clock.GetUtcTime());
            // The cast types the array as BehaviouralAnalyticsEvent[] rather than as an array of
            // the derived event type.
            await amplitudeAnalyticsService.PostBackendEvents(new[] { (BehaviouralAnalyticsEvent)analyticsEvent }, cancellationToken);
        }
    }
}
