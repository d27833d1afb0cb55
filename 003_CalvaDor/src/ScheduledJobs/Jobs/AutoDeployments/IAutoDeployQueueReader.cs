using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IAutoDeployQueueReader
{
    /// <summary>
    /// Processes items in the auto deploy queue.
    /// </summary>
    Task ReadAndProcessFromQueue(ITaskLog taskLog, CancellationToken cancellationToken);
}
