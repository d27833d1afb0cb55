/*
 * Asynchronously creates an execution planner for an execution plan, given task log and task log
 * stack factories, tenant tags, worker pools and a cancellation token. The tags and pools are
 * passed as read-only collections.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public interface IExecutionPlannerFactory
{
    Task<BaseExecutionPlanner> Create(
        ExecutionPlan plan,
        ITaskLogFactory taskLogFactory,
        ITaskLogStackFactory taskLogStackFactory,
        IReadOnlyCollection<TenantTag> tags,
        IReadOnlyCollection<ExecutionsWorkerPool> workerPools,
        CancellationToken cancellationToken);
}
