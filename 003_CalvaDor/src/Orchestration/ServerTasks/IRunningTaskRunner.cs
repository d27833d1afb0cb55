/*
 * Dispatches a running task under a correlation id and completes a running task, both
 * asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.ServerTasks;

public interface IRunningTaskRunner
{
    Task Dispatch(IRunningTask task, CorrelationId correlationId, CancellationToken cancellationToken);
    Task Complete(IRunningTask task, CancellationToken cancellationToken);
}
