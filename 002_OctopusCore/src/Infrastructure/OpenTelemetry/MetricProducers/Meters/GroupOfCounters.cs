/*
 * Keeps a running total per name in a concurrent dictionary and publishes every total as one
 * observable counter. Each name is the value of a tag whose key is counterType. Totals only grow
 * and are never reset, so each collection reports cumulative counts.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters
{
    public class GroupOfCounters
    {
        private readonly string counterType;
        private readonly ConcurrentDictionary<string, long> counters = new ConcurrentDictionary<string, long>();

        public GroupOfCounters(Meter meter, string name, string counterType, string? unit = null, string? description = null)
        {
            this.counterType = counterType;
            meter.CreateObservableCounter<long>(
                name,
                ObserveCounter,
                unit,
                description: description);
        }

        internal IEnumerable<Measurement<long>> ObserveCounter()
        {
            var list = new List<Measurement<long>>();
            foreach (var counter in counters)
            {
                list.Add(new Measurement<long>(counter.Value, new KeyValuePair<string, object?>(counterType, counter.Key)));
            }

            return list;
        }

        public void IncrementCounter(string counterName)
        {
            // A new name starts at 1, and an existing one adds 1 atomically, so concurrent
            // increments for the same name are not lost.
            counters.AddOrUpdate(counterName, 1, (s, current) => current + 1);
        }
    }
}
