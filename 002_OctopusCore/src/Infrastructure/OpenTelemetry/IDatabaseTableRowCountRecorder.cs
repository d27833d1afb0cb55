/*
 * Yields table row counts as long measurements for System.Diagnostics.Metrics.
 */
using System.Collections.Generic;
using System.Diagnostics.Metrics;

namespace Octopus.Core.Infrastructure.OpenTelemetry
{
    public interface IDatabaseTableRowCountRecorder
    {
        IEnumerable<Measurement<long>> GetTableRowCount();
    }
}
