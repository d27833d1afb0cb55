using System.Diagnostics.Metrics;
using System.Threading.Tasks;

using Octopus.Core.Features.Licensing.Schemes.Policies;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

public class TaskLimitUsageMetricProducer : IMetricProducer
{
    private readonly ITaskLimitUsageCalculator taskLimitUsageCalculator;
    private int currentTaskCount;
    private int currentMax;
    private readonly object lockObject;

    public TaskLimitUsageMetricProducer(Meter meter, ITaskLimitUsageCalculator taskLimitUsageCalculator)
    {
        meter.CreateObservableGauge("octopus_maximum_task_limit_usage", GetAndResetMaxCount, null, "The maximum number of tasks used in the current polling window.");
        this.taskLimitUsageCalculator = taskLimitUsageCalculator;
        currentTaskCount = 0;
        currentMax = 0;
        lockObject = new object();
    }
    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        int currentTaskCount;
        try
        {
            // The task count is only sampled when UpdateMetrics runs, so peaks reflect these
            // polls, not every change in between.
            currentTaskCount = await taskLimitUsageCalculator.GetUsageAsync(cancellationToken);
        }
        catch
        {
            /* We do NOT want this metric producer to break everything in the event that something goes wrong.
             * We do not expect anything to go wrong, so if it does, we can just swallow any exceptions */
            return;
        }

        lock (lockObject)
        {
            this.currentTaskCount = currentTaskCount;
            // Several polls can fall inside one collection window. The highest of them is kept
            // until GetAndResetMaxCount is read.
            currentMax = Math.Max(currentMax, this.currentTaskCount);
        }
    }

    internal int GetAndResetMaxCount()
    {
        lock (lockObject)
        {
            var max = currentMax;
            // The next window starts from the latest polled count, so a steady load keeps
            // reporting that value.
            currentMax = currentTaskCount;
            return max;
        }
    }
}
