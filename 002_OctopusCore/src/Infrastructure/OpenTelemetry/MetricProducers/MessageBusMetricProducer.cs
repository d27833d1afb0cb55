/*
 * Records message bus dispatch durations, cursor lag and failures per consumer group, but only
 * while the injected feature toggle is enabled. The toggle is checked on every call, so switching
 * it off stops new measurements without recreating instruments, and each value carries a
 * "consumer_group" tag built by GetConsumerGroupTag. UpdateMetrics does nothing because all data
 * is pushed by callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.MessageBus;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class MessageBusMetricProducer : IMetricProducer, IMessageBusMetricProducer
    {
        readonly MessageBusMetricsFeatureToggle featureToggle;
        readonly Histogram<double> messageHandlerDuration;
        readonly Gauge<long> cursorLag;
        readonly Counter<int> failures;

        public MessageBusMetricProducer(MessageBusMetricsFeatureToggle featureToggle, Meter meter)
        {
            this.featureToggle = featureToggle;

            messageHandlerDuration = meter.CreateHistogram<double>(
                name: "octopus_messagebus_dispatching_duration",
                unit: "ms",
                description: "The time it took to dispatch a message.");

            // A synchronous gauge keeps the last value recorded for each tag set, so lag reported
            // for one consumer group does not replace another group's.
            cursorLag = meter.CreateGauge<long>(
                name: "octopus_messagebus_lag",
                unit: "count",
                description: "The gap between the cursor and the latest message.");

            failures = meter.CreateCounter<int>(
                name: "octopus_messagebus_failures",
                unit: "count",
                description: "The number of messages that failed to be processed.");
        }

        public void RecordMessageHandlerDuration(TimeSpan duration, string consumerGroup)
        {
            if (!featureToggle.IsEnabled) return;

            // The cast to long drops the fractional part before recording, so a 12.7 ms dispatch
            // is recorded as 12.
            messageHandlerDuration.Record((long)duration.TotalMilliseconds, GetConsumerGroupTag(consumerGroup));
        }

        public void RecordCursorLag(long difference, string consumerGroup)
        {
            if (!featureToggle.IsEnabled) return;

            cursorLag.Record(difference, GetConsumerGroupTag(consumerGroup));
        }

        public void RecordFailure(string consumerGroup)
        {
            if (!featureToggle.IsEnabled) return;

            // Each failure adds exactly one to the count for its consumer group.
            failures.Add(1, GetConsumerGroupTag(consumerGroup));
        }

        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        KeyValuePair<string, object> GetConsumerGroupTag(string consumerGroup) => 
            new("consumer_group", consumerGroup);
    }
}
