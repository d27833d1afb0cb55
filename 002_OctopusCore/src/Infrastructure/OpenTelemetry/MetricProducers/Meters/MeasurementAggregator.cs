/*
 * Keeps a running count, total and maximum of recorded values under one lock. It exposes them
 * through one observable gauge as three measurements tagged avg, count and max. Each observation
 * copies the three values under the lock and, when clearOnObservation is set, resets them in the
 * same step, so no recording falls between the read and the reset.
 */
using System.Collections.Generic;
using System.Diagnostics.Metrics;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters;

// note double logging works differently from GroupOfTimedEventMetricsAggregator
// since the name is logged as a tag value there whereas only type is logged as a tag value here
// ie octopus_core_queryresult_tablename{type="avg"} vs octopus_core_messagebus_process_ms{type="avg"}
public class MeasurementAggregator
{
    readonly object lockObject = new();
    readonly bool clearOnObservation;
    long count;
    long total;
    long max;

    public MeasurementAggregator(Meter meter, string name, string? unit = null, string? description = null, bool clearOnObservation = true)
    {
        meter.CreateObservableGauge(name, ObserveMeasurements, unit, description);
        this.clearOnObservation = clearOnObservation;
    }

    IEnumerable<Measurement<long>> ObserveMeasurements()
    {
        long tCount;
        long tMax;
        long tTotal;
        lock (lockObject)
        {
            tTotal = total;
            tCount = count;
            tMax = max;
            if (clearOnObservation)
            {
                // Max resets to zero, so if only negative values are recorded afterwards, the
                // reported max stays 0.
                count = 0;
                max = 0;
                total = 0;
            }
        }

        // With no recordings the average is 0 instead of a division by zero. Otherwise it
        // truncates, so 5 and 6 give 5.
        var avg = tCount == 0 ? 0 : tTotal / tCount;
        yield return new Measurement<long>(avg, new KeyValuePair<string, object?>("type", "avg"));
        yield return new Measurement<long>(tCount, new KeyValuePair<string, object?>("type", "count"));
        yield return new Measurement<long>(tMax, new KeyValuePair<string, object?>("type", "max"));
    }

    public void Record(long measurement)
    {
        lock (lockObject)
        {
            count++;
            total += measurement;
            max = Math.Max(max, measurement);
        }
    }
}
