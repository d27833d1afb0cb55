/*
 * Counts messages that failed to publish to the endpoint and were sent through the MessageBus
 * instead, with each count tagged by message type. Counts are added as failures happen, so
 * UpdateMetrics has nothing to refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

namespace Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers
{
    public class MessageBusEndpointMetricProducer : IMessageBusEndpointMetricProducer, IMetricProducer
    {
        readonly Counter<int> publishFailures;

        public MessageBusEndpointMetricProducer(Meter meter)
        {
            publishFailures = meter.CreateCounter<int>("octopus_messagebusendpoint_reversions", "count", "The number of messages that failed to publish to the endpoint and were redirected to the MessageBus instead.");
        }

        public void RecordPublishFailure(Type messageType)
        {
            // Each failure adds exactly one, and the tag value is the Type object itself rather
            // than its name.
            publishFailures.Add(1, GetMessageTypeTag(messageType));
        }

        KeyValuePair<string, object?> GetMessageTypeTag(Type messageType)
        {
            return new("message_type", messageType);
        }

        /// <summary>
        /// There is nothing to poll, so the method returns an already completed task.
        /// </summary>
        public Task UpdateMetrics(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
