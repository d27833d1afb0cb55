/*
 * Registers two observable gauges whose callbacks are the injected recorders' methods, so table
 * sizes in kilobytes and row counts are fetched from the recorders each time the meter is
 * collected rather than stored here.
 */
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

public class DatabaseTableSizeMetricProducer : IMetricProducer
{
    public DatabaseTableSizeMetricProducer(Meter meter, IDatabaseTableSizeMetricRecorder databaseTableSizeMetricRecorder, IDatabaseTableRowCountRecorder databaseTableRowCountRecorder)
    {
        meter.CreateObservableGauge(
            "octopus_database_table_size",
            databaseTableSizeMetricRecorder.GetTableSize,
            "kilobytes",
            "Size of individual tables that are over 5MB in kilobytes, or in Executions schema");

        meter.CreateObservableGauge("octopus_database_table_rowcount", databaseTableRowCountRecorder.GetTableRowCount,
            "row_count",
            "Number of rows in tables in a schema that are over 5MB in kilobytes, or in Executions schema");
    }
    /// <summary>
    /// Nothing to refresh; all work happens inside the recorder callbacks.
    /// </summary>
    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
