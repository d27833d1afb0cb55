/*
 * Publishes .NET garbage collector statistics as observable gauges whose callbacks query the GC
 * each time the meter is collected, so nothing is cached and UpdateMetrics does nothing. Most
 * gauges call GC.GetGCMemoryInfo afresh, which describes the most recent collection, while
 * collection counts are split per generation by an iterator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

class MemoryMetricProducer : IMetricProducer
{
    public MemoryMetricProducer(Meter meter)
    {
        // Passing false means the read neither waits for nor forces a collection, so the value is
        // an approximation.
        meter.CreateObservableGauge("dotnet_gc_allocated", () => GC.GetTotalMemory(false),
            "bytes", "The best available approximation of the number of bytes currently allocated in managed memory.");

        meter.CreateObservableGauge("dotnet_gc_allocated_total", () => GC.GetTotalAllocatedBytes(false),
            "bytes", "The total number of bytes allocated over the lifetime of the process.");

        meter.CreateObservableGauge("dotnet_gc_collection_count_total", CollectionCountTotal, null,
            "The total number of bytes allocated over the lifetime of the process.");

        meter.CreateObservableGauge("dotnet_gc_heap_size", () => GC.GetGCMemoryInfo().HeapSizeBytes,
            "bytes", "The total heap size, in bytes, when the last garbage collection occurred.");

        meter.CreateObservableGauge("dotnet_gc_fragmented", () => GC.GetGCMemoryInfo().FragmentedBytes,
            "bytes", "The total fragmentation when the last garbage collection occurred.");

        meter.CreateObservableGauge("dotnet_gc_available_memory", () => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            "bytes", "Total available memory for the GC to use when this GC occurred.");

        meter.CreateObservableGauge("dotnet_gc_memory_load", () => GC.GetGCMemoryInfo().MemoryLoadBytes,
            "bytes", "Memory load when this GC occurred.");

        meter.CreateObservableGauge("dotnet_gc_committed_memory", () => GC.GetGCMemoryInfo().TotalCommittedBytes,
            "bytes", "Total committed bytes of the managed heap.");
    }

    /// <summary>
    /// Yields one measurement per generation from 0 through GC.MaxGeneration, each tagged with its
    /// generation number; with MaxGeneration 2, one collection of the meter produces three values,
    /// each a cumulative count since process start.
    /// </summary>
    IEnumerable<Measurement<int>> CollectionCountTotal()
    {
        for (var i = 0; i <= GC.MaxGeneration; i++)
        {
            var collectionCount = GC.CollectionCount(i);
            yield return new Measurement<int>(collectionCount, new KeyValuePair<string, object?>("gc_generation", i));
        }
    }

    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
