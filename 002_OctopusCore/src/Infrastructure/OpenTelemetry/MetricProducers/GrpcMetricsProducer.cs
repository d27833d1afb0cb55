/*
 * Bridges the gRPC server's event counters into the meter and measures protobuf message sizes. As
 * an EventListener it enables the "Grpc.AspNetCore.Server" source with a two-second interval,
 * parses each counter payload into a name and mean, and stores the mean in one of seven fields;
 * observable instruments registered in the constructor read those fields whenever the meter is
 * collected. Message sizes travel a separate path: callers pass each message to one of two
 * histograms, tagged by method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class GrpcMetricsProducer : EventListener, IMetricProducer
    {
        /// <summary>
        /// Each field holds the latest value reported by the matching event counter rather than a
        /// count kept here; all stay 0 until the first matching event arrives.
        /// </summary>
        double totalCalls;
        double currentCalls;
        double callsFailed;
        double callsDeadlineExceeded;
        double messagesSent;
        double messagesReceived;
        double callsUnimplemented;

        /// <summary>
        /// Filled only through the Record*MessageSize methods, never by the event listener.
        /// </summary>
        readonly Histogram<int> incomingGrpcMessageSize;
        readonly Histogram<int> outgoingGrpcMessageSize;

        public GrpcMetricsProducer(Meter meter)
        {
            // Current calls is a gauge because it rises and falls; the remaining instruments are
            // observable counters whose reported value is whatever the listener last stored.
            meter.CreateObservableGauge("octopus_grpc_current_calls",
                () => currentCalls,
                "calls",
                "Current number of active gRPC calls");

            meter.CreateObservableCounter("octopus_grpc_total_calls",
                () => totalCalls,
                "calls",
                "Total number of gRPC calls started");

            meter.CreateObservableCounter("octopus_grpc_calls_failed_total",
                () => callsFailed,
                "calls",
                "Total number of gRPC calls that failed");

            meter.CreateObservableCounter("octopus_grpc_calls_deadline_exceeded_total",
                () => callsDeadlineExceeded,
                "calls",
                "Total number of gRPC calls that exceeded deadline");

            meter.CreateObservableCounter("octopus_grpc_messages_sent_total",
                () => messagesSent,
                "messages",
                "Total number of gRPC messages sent");

            meter.CreateObservableCounter("octopus_grpc_messages_received_total",
                () => messagesReceived,
                "messages",
                "Total number of gRPC messages received");

            meter.CreateObservableCounter("octopus_grpc_calls_unimplemented_total",
                () => callsUnimplemented,
                "calls",
                "Total number of gRPC calls that were unimplemented");

            // Explicitly setup bucket ranges to reduce amount of data, we really only care about what kind of max size
            // message we are getting so we can tune the max sizes if needed.
            var advice = new InstrumentAdvice<int>
            {
                HistogramBucketBoundaries = [1024 * 128, 1024 * 512, 1024 * 1024, 1024 * 1024 * 8, 1024 * 1024 * 16]
            };

            // Both histograms share the same advice, so a 300,000-byte message lands in the bucket
            // between 128 KiB (131,072) and 512 KiB (524,288), and anything above 16 MiB falls in
            // the overflow bucket.
            incomingGrpcMessageSize = meter.CreateHistogram<int>("octopus_grpc_incoming_message_size_bytes", "byte",
                "The size of the gRPC incoming message in bytes",null, advice);
            outgoingGrpcMessageSize = meter.CreateHistogram<int>("octopus_grpc_outgoing_message_size_bytes", "byte",
                "The size of the gRPC outgoing message in bytes",null,  advice);
        }

        /// <summary>
        /// CalculateSize computes the serialized protobuf size in bytes, and the method name goes
        /// on a "method" tag, giving one series per gRPC method.
        /// </summary>
        public void RecordIncomingMessageSize(IMessage message, string method)
        {
            incomingGrpcMessageSize.Record(message.CalculateSize(), new KeyValuePair<string, object>("method", method));
        }

        public void RecordOutgoingMessageSize(IMessage message, string method)
        {
            outgoingGrpcMessageSize.Record(message.CalculateSize(), new KeyValuePair<string, object>("method", method));
        }

        /// <summary>
        /// Called for each event source the listener sees; only the gRPC server source is enabled,
        /// and the interval argument asks it to publish its counters every two seconds.
        /// </summary>
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name.Equals("Grpc.AspNetCore.Server"))
            {
                // https://learn.microsoft.com/en-us/dotnet/core/diagnostics/available-counters#aspnetcore-hosting
                var refreshInterval = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "EventCounterIntervalSec", "2" }
                };
                EnableEvents(eventSource, EventLevel.Informational, EventKeywords.None, refreshInterval);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // Events that are not counter payloads from the gRPC server yield null and change
            // nothing.
            var c = GetCounterFromEvent(eventData);
            if (!c.HasValue) return;

            var (name, value) = c.Value;
            // Counter names not matched here are dropped, leaving every field as it was.
            switch (name)
            {
                case "total-calls":
                    totalCalls = value;
                    break;
                case "current-calls":
                    currentCalls = value;
                    break;
                case "calls-failed":
                    callsFailed = value;
                    break;
                case "calls-deadline-exceeded":
                    callsDeadlineExceeded = value;
                    break;
                case "messages-sent":
                    messagesSent = value;
                    break;
                case "messages-received":
                    messagesReceived = value;
                    break;
                case "calls-unimplemented":
                    callsUnimplemented = value;
                    break;
            }
        }

        (string Name, double Mean)? GetCounterFromEvent(EventWrittenEventArgs eventData)
        {
            // Rejects events from any source other than the gRPC server, so only its counters can
            // reach the fields.
            if (!eventData.EventSource.Name.Equals("Grpc.AspNetCore.Server", StringComparison.Ordinal))
                return null;

            // Picks the first payload item that is a dictionary with a "Name" key; if there is
            // none, the event is not a counter report and null is returned.
            if (!(eventData.Payload?.FirstOrDefault(p =>
                    p is System.Collections.Generic.IDictionary<string, object> d && d.ContainsKey("Name")) is
                    System.Collections.Generic.IDictionary<string, object> counter))
                return null;

            // The payload generally looks like:
            // { "Mean": 0, "StandardDeviation": 0, "Count": 0, "Name": "messages-sent", "DisplayName": "Messages Sent", "DisplayUnits": "" }

            if (!counter.TryGetValue("Name", out var nameObj) || nameObj is not string name)
                return null;
            // Only a boxed double is accepted for Mean; a missing key or any other type returns
            // null, so that event is ignored.
            if (!counter.TryGetValue("Mean", out var meanObj) || meanObj is not double mean)
                return null;

            return (name, mean);
        }

        /// <summary>
        /// No-op; the fields are updated by incoming events, not by polling.
        /// </summary>
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
