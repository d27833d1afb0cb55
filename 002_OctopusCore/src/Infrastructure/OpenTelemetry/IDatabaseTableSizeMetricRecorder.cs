/*
 * Yields table sizes as long measurements for System.Diagnostics.Metrics.
 */
using System.Collections.Generic;
using System.Diagnostics.Metrics;

namespace Octopus.Core.Infrastructure.OpenTelemetry
{
    public interface IDatabaseTableSizeMetricRecorder
    {
        IEnumerable<Measurement<long>> GetTableSize();
    }
}
