/*
 * Asynchronously returns the integer threshold for the maximum number of concurrent tasks.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.PipelineSelector;

public interface IMaxConcurrentTasksThresholdProvider
{
    Task<int> GetMaxConcurrentTasksThreshold(CancellationToken cancellationToken);
}
