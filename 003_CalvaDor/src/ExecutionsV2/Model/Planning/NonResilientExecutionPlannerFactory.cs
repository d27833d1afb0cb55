/*
 * Implements IExecutionPlannerFactory by passing the plan straight to an injected
 * ExecutionPlanner.Factory delegate. The log factories, tenant tags, worker pools and cancellation
 * token are all ignored.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Planning
{
    public class NonResilientExecutionPlannerFactory : IExecutionPlannerFactory
    {
        private readonly ExecutionPlanner.Factory executionPlannerFactory;

        public NonResilientExecutionPlannerFactory(ExecutionPlanner.Factory executionPlannerFactory)
        {
            this.executionPlannerFactory = executionPlannerFactory;
        }

        public async Task<BaseExecutionPlanner> Create(
            ExecutionPlan plan,
            ITaskLogFactory taskLogFactory,
            ITaskLogStackFactory taskLogStackFactory,
            IReadOnlyCollection<TenantTag> tags,
            IReadOnlyCollection<ExecutionsWorkerPool> workerPools,
            CancellationToken cancellationToken)
        {
            // Awaiting an already completed task satisfies the async signature without real
            // asynchronous work, so Create finishes synchronously.
            await Task.CompletedTask;
            return executionPlannerFactory(plan);
        }
    }
}
