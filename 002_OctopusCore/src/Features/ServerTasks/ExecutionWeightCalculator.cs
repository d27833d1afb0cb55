/*
 * Computes a task weight starting from zero. TaskWeights.PriorityTask is added when the execution
 * is a priority one, and TaskWeights.ChildTask is added for a child deployment. Both can apply
 * together, and the result stays zero when neither applies.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks
{
    public class ExecutionWeightCalculator : IExecutionWeightCalculator
    {
        readonly IExecutionPriority executionPriority;

        public ExecutionWeightCalculator(IExecutionPriority executionPriority)
        {
            this.executionPriority = executionPriority;
        }

        public async Task<ServerTaskWeight> Calculate(IExecution execution, bool isChildDeployment, CancellationToken cancellationToken)
        {
            var weight = new ServerTaskWeight(0);

            // The priority check is awaited for every call, even when the task is a child
            // deployment.
            if (await executionPriority.IsPriorityExecution(execution, cancellationToken))
                weight += TaskWeights.PriorityTask;

            if (isChildDeployment)
                weight += TaskWeights.ChildTask;

            return weight;
        }
    }
}
