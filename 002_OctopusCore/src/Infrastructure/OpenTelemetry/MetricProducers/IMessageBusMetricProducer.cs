/*
 * Records message bus metrics per consumer group: handler duration, cursor lag as a long
 * difference, and failures.
 */
using System;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public interface IMessageBusMetricProducer
    {
        void RecordMessageHandlerDuration(TimeSpan duration, string consumerGroup);
        void RecordCursorLag(long difference, string consumerGroup);
        void RecordFailure(string consumerGroup);
    }
}
