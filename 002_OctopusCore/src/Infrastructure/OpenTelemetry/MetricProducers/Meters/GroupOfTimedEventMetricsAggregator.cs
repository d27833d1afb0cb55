/*
 * Reports the average and count of timings per key through one observable gauge. Each value is
 * tagged with the key under the subGroup tag name, plus a type tag. RecordTime adds into a per-key
 * Statistics entry. Each observation reads the dictionary and, when clearOnObservation is set,
 * swaps in a fresh one so the next interval starts empty.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters;

public class GroupOfTimedEventMetricsAggregator
{
    readonly string subGroup;
    readonly bool clearOnObservation;
    ConcurrentDictionary<string, Statistics> countAndTotalsByTables = new();

    public GroupOfTimedEventMetricsAggregator(Meter meter, string name, string subGroup, string? unit = null, string? description = null, bool clearOnObservation = true)
    {
        meter.CreateObservableGauge(name, ObserveValues, unit, description);
        this.subGroup = subGroup;
        this.clearOnObservation = clearOnObservation;
    }

    IEnumerable<Measurement<long>> ObserveValues()
    {
        // Swapping the reference, rather than clearing the dictionary, keeps this observation's
        // snapshot intact while new recordings go to the new dictionary.
        var results = countAndTotalsByTables;
        if (clearOnObservation)
        {
            countAndTotalsByTables = new ConcurrentDictionary<string, Statistics>();
        }

        var measurements = new List<Measurement<long>>();

        foreach (var (key, value) in results)
        {
            // Keys with no recordings are skipped, which also avoids dividing by zero.
            if (value.Count == 0)
            {
                continue;
            }

            // Integer division truncates: times of 3 ms and 4 ms give total 7, count 2 and average
            // 3.
            var avg = value.Total / value.Count;

            KeyValuePair<string, object?>[] tags = [new KeyValuePair<string, object?>(subGroup, key), new KeyValuePair<string, object?>("type", "avg")];
            measurements.Add(new Measurement<long>(avg, tags));
            KeyValuePair<string, object?>[] tags1 = [new KeyValuePair<string, object?>(subGroup, key), new KeyValuePair<string, object?>("type", "count")];
            measurements.Add(new Measurement<long>(value.Count, tags1));
        }


        return measurements;
    }

    public void RecordTime(string whatWasTimed, TimeSpan time)
    {
        // The cast drops fractional milliseconds, so 2.9 ms is recorded as 2.
        RecordTime(whatWasTimed, (long)time.TotalMilliseconds);
    }

    public void RecordTime(string whatWasTimed, long timeInMs)
    {
        var statistics = countAndTotalsByTables.GetOrAdd(whatWasTimed, _ => new Statistics());
        statistics.Increment(timeInMs);
    }
}

class Statistics
{
    public long Count;
    public long Total;

    public void Increment(long toAdd)
    {
        Interlocked.Add(ref Total, toAdd);
        Interlocked.Increment(ref Count);
    }
}
