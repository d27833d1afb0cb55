/*
 * Listens to the SQL client's event source and keeps the latest mean of its active connection
 * counter, which a gauge reports on each collection. OnEventSourceCreated turns on counter events
 * for that one source, and OnEventWritten filters and parses their payloads.
 */
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    class SqlPooledConnectionsMetricsProducer : EventListener, IMetricProducer
    {
        private double numActiveConnections = 0;

        public SqlPooledConnectionsMetricsProducer(Meter meter)
        {
            meter.CreateObservableGauge("octopus_sql_number_of_active_connections", () => numActiveConnections, null, "The number of active connections that are currently in use.");
        }

        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name.Equals("Microsoft.Data.SqlClient.EventSource"))
            {
                // Asks the source to publish its event counters every two seconds, so the stored
                // value is refreshed at that pace.
                var options = new Dictionary<string, string>()
                {
                    { "EventCounterIntervalSec", "2" }
                };
                EnableEvents(eventSource, EventLevel.Informational, EventKeywords.None, options);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            if (!eventData.EventSource.Name.Equals("Microsoft.Data.SqlClient.EventSource"))
            {
                return;
            }

            // Counter payloads carry a dictionary with a Name key. Other events, or a missing
            // payload, give null and are ignored.
            var eventPayload = eventData.Payload?.FirstOrDefault(p => p is IDictionary<string, object> && ((IDictionary<string, object>)p).ContainsKey("Name")) as IDictionary<string, object>;

            if (eventPayload != null && eventPayload.TryGetValue("Name", out var eventName) && eventName is string nameString)
            {
                // Only the Mean of the active-connection counter is kept. Other counters, and
                // means that are not doubles, leave the last value in place.
                if (nameString.Equals("number-of-active-connections") && eventPayload.TryGetValue("Mean", out var mean) && mean is double mean1)
                {
                    numActiveConnections = mean1;
                }
            }
        }
    }
}
