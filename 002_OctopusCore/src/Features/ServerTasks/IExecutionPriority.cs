/*
 * Decides whether an execution should be treated as a priority execution.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.ServerTasks;

public interface IExecutionPriority
{
    Task<bool> IsPriorityExecution(IExecution execution, CancellationToken cancellationToken);
}
