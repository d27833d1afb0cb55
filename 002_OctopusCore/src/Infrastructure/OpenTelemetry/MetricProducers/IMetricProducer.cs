/*
 * Asynchronously updates the metrics it produces, honoring the cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public interface IMetricProducer
    {
        Task UpdateMetrics(CancellationToken cancellationToken);
    }
}
