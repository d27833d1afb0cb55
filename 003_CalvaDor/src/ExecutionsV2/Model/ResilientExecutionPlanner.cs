/*
 * Plans an execution with the shared base planner, but resolves each action's worker pool against
 * an in-memory collection of pools given at construction. GetWorkerPoolIdFromAction first resolves
 * the action's pool reference from its variables and passes any resolution error through as the
 * result's error. When no pool is referenced, it returns success with null. Otherwise it matches
 * the reference against both the ids and the names of the pools.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientExecutionPlanner(ExecutionPlan plan,
    IMachinePlanner machinePlanner,
    BaseTagTesterFactory tagTesterFactory,
    ITaskLogFactory taskLogFactory,
    IPackageAcquisitionStepFactory packageAcquisitionStepFactory,
    ITargetDiscoveryStepInjector targetDiscoveryStepInjector,
    IReadOnlyCollection<ExecutionsWorkerPool> workerPools,
    IStepInjectorRegistry stepInjectorRegistry,
    ITaskLogStackFactory taskLogStackFactory) : BaseExecutionPlanner(plan,
    machinePlanner,
    tagTesterFactory,
    taskLogFactory,
    packageAcquisitionStepFactory,
    targetDiscoveryStepInjector,
    stepInjectorRegistry,
    taskLogStackFactory)
{
    protected override async Task<Result<WorkerPoolId?>> GetWorkerPoolIdFromAction(ExecutionAction executionAction,
        IImmutableVariableDictionary actionVariables, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        var workerPoolIdOrNameResult = Result<WorkerPoolIdOrName>.Create(() =>
            executionAction.ResolveWorkerPoolIdOrName(actionVariables));
        if (workerPoolIdOrNameResult.HasError)
        {
            return Result<WorkerPoolId?>.CreateError(workerPoolIdOrNameResult.Error);
        }

        var workerPoolIdOrName = workerPoolIdOrNameResult.Value;
        if (workerPoolIdOrName is null)
        {
            return Result<WorkerPoolId?>.CreateSuccess(null);
        }
        // The reference may hold an id or a name, so both are compared, and the first pool in
        // collection order wins. For example, a value equal to pool A's name and pool B's id picks
        // whichever of A or B comes first. If no pool matches, the result is still a success
        // carrying null, the same as when no pool is referenced.
        var workerPoolId = workerPools.FirstOrDefault(w => w.Id == workerPoolIdOrName.Value || w.Name == workerPoolIdOrName.Value)?.Id.ToWorkerPoolId();
        return Result<WorkerPoolId?>.CreateSuccess(workerPoolId);
    }
}
