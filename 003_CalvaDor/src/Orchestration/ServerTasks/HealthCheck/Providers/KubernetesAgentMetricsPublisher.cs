/*
 * Turns a JSON metrics payload from a Kubernetes agent into one structured log entry per recorded
 * event timestamp. The JSON is read as a map from event type to source component to a list of
 * timestamps, flattened, and written through the injected logger. Empty or unreadable input is
 * logged as a warning instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class KubernetesAgentMetricsPublisher
    {
        // "https://github.com/kubernetes/kubernetes/tree/master/staging/src/k8s.io/apimachinery/pkg/fields"
        class Metrics : Dictionary<string, // Type ("Normal" | "Warning" | *)
            Dictionary<string, // Source Component ("source.component")
                List<DateTimeOffset> // LastTimestamps
            >>
        {
            /// <summary>
            /// Yields one tuple per timestamp, walking types, then sources, then timestamps in the
            /// dictionaries' enumeration order. A type with no sources yields nothing.
            /// </summary>
            public IEnumerable<(string eventType, string sourceComponent, DateTimeOffset timestamp)> EnumerateEvents()
            {
                foreach (var eventType in this)
                {
                    foreach (var eventSource in eventType.Value)
                    {
                        foreach (var timestamp in eventSource.Value)
                        {
                            yield return (eventType.Key, eventSource.Key, timestamp);
                        }
                    }
                }
            }
        }

        readonly ILogger logger;

        public KubernetesAgentMetricsPublisher(ILogger logger)
        {
            this.logger = logger;
        }

        public void Publish(string metricsJson)
        {
            if (string.IsNullOrEmpty(metricsJson))
            {
                logger.Warning("Kubernetes agent metrics variable contained no data.");
                return;
            }
            try
            {
                var metrics = JsonConvert.DeserializeObject<Metrics>(metricsJson);
                // A JSON literal null deserializes to null, so it is skipped without any warning.
                if (metrics == null) return;
                foreach (var (eventType, eventSource, timestamp) in metrics.EnumerateEvents())
                {
                    // The template's placeholders are filled by position (source, then type, then
                    // timestamp), so the event type goes into the reason slot.
                    logger.ForContext<KubernetesAgentMetricsPublisher>().Information("Kubernetes agent event: [{KubernetesAgentMetricsEventSource} | {KubernetesAgentMetricsEventReason} | {KubernetesAgentMetricsEventTimestamp}]", eventSource, eventType, timestamp);
                }
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to publish Kubernetes agent metrics.");
            }
        }
    }
}
