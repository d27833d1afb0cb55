/*
 * Reports the licensed task cap as a gauge that calls the provider's cached getter on each
 * collection, while UpdateMetrics asks the provider to refresh that cache.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;

using Octopus.Core.Features.ServerTasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

public class TaskCapMetricProducer : IMetricProducer
{
    private readonly ITaskCapProvider taskCapProvider;

    public TaskCapMetricProducer(Meter meter, ITaskCapProvider taskCapProvider)
    {
        this.taskCapProvider = taskCapProvider;
        meter.CreateObservableGauge("octopus_licensed_task_cap", taskCapProvider.GetCachedLicensedTaskCap, null, "The maximum number of concurrent tasks permitted by the license");
    }
    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // Exceptions from the refresh are not caught here and reach the caller of UpdateMetrics.
        taskCapProvider.RefreshCachedLicensedTaskCap();
    }
}
