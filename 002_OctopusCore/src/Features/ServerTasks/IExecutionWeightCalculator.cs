/*
 * Works out the server task weight for an execution, with a flag that says whether it is a child
 * deployment.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks;

public interface IExecutionWeightCalculator
{
    Task<ServerTaskWeight> Calculate(IExecution execution, bool isChildDeployment, CancellationToken cancellationToken);
}
