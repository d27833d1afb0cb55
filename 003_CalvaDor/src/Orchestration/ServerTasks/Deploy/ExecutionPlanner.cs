/*
 * Plans a deployment or runbook run, adding three things to the shared base planner:
 * initialization under the plan's lock, a tag preload, and worker pool lookup through a unit of
 * work. Initialize holds ExecutionPlanLock on the plan's SyncRoot for the whole of the base
 * initialization. The base initialization therefore runs only while that semaphore is held.
 * Failures are returned as KnownExecutionError or Result values rather than thrown.
 */
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.FeatureToggles;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionInjection;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class ExecutionPlanner : BaseExecutionPlanner
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly TagTesterFactory tagTesterFactory;

        public ExecutionPlanner(ExecutionPlan plan, IMachinePlanner machinePlanner, TagTesterFactory tagTesterFactory, ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor, IPackageAcquisitionStepFactory packageAcquisitionStepFactory, ITargetDiscoveryStepInjector targetDiscoveryStepInjector, 
            IStepInjectorRegistry stepInjectorRegistry, ITaskLogStackFactory taskLogStackFactory) 
            : base(plan, machinePlanner, 
                tagTesterFactory, 
                taskLogFactory,packageAcquisitionStepFactory, targetDiscoveryStepInjector, 
                stepInjectorRegistry, taskLogStackFactory)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// Delegate for creating a planner from just an ExecutionPlan.
        /// </summary>
        public delegate ExecutionPlanner Factory(ExecutionPlan plan);

        public override async Task<KnownExecutionError?> Initialize(ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            using (var lockResult = await ExecutionPlanLock.Enter(Plan.Sync, "Waiting to initialize the deployment plan", taskLog, executionCancellation))
            {
                // When the wait is cut short by cancellation, the base initialization is skipped
                // and the cancellation becomes a KnownExecutionError. The using block still
                // disposes the releaser, but it releases nothing.
                if (lockResult.LockAcquisitionCancelled)
                {
                    return KnownExecutionError.Create(new OperationCanceledException());
                }
                return await base.Initialize(taskLog, executionCancellation);
            }
        }

        protected override async Task<KnownExecutionError?> PreLoadTags(IExecutionCancellation executionCancellation) => await KnownExecutionError.TryCatchAsync(async (ct) =>
        {
            // Exceptions from the preload, including cancellation, are caught by TryCatchAsync and
            // turned into an error result.
            await tagTesterFactory.PreLoadTagsHack(ct.OperationCancellationToken);
        }, executionCancellation);

        protected override async Task<Result<WorkerPoolId>> GetWorkerPoolIdFromAction(ExecutionAction action, IImmutableVariableDictionary actionVariables, IExecutionCancellation executionCancellation)
        {
            // Errors raised while resolving the pool from the action's variables become an error
            // result instead of an exception.
            var workerPoolIdOrNameResult = Result<WorkerPoolIdOrName>.Create(() => action.ResolveWorkerPoolIdOrName(actionVariables));
            if (workerPoolIdOrNameResult.HasError)
                return Result<WorkerPoolId>.CreateError(workerPoolIdOrNameResult.Error);

            var workerPoolIdOrName = workerPoolIdOrNameResult.Value;
            // A null ID or name means the action names no worker pool. That is a success with a
            // null ID, not an error.
            if (workerPoolIdOrName == null)
                return Result<WorkerPoolId>.CreateSuccess(null);

            // The worker pool document is read inside its own unit of work, named after this
            // method, with the resolved value as the key.
            var workerPoolResult = await Result<WorkerPool>.CreateAsync(async (c) => await unitOfWorkExecutor.Execute<IDocumentStore<WorkerPool, string>, WorkerPool>(async (workerPoolDocumentStore, ct) =>
                    await workerPoolDocumentStore.GetAsync(workerPoolIdOrName.Value, ct),
                c.OperationCancellationToken,
                nameof(GetWorkerPoolIdFromAction)),
                executionCancellation);

            if (workerPoolResult.HasError)
                return Result<WorkerPoolId>.CreateError(workerPoolResult.Error);

            // A lookup that finds no document also yields success with a null ID.
            return Result<WorkerPoolId>.CreateSuccess(workerPoolResult.Value?.Id.ToWorkerPoolId());
        }
    }
}
