/*
 * Asynchronously returns the integer threshold for the maximum number of concurrent actions.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.PipelineSelector;

public interface IMaxConcurrentActionsThresholdProvider
{
    Task<int> GetMaxConcurrentActionsThreshold(CancellationToken cancellationToken);
}
