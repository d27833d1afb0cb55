/*
 * Implements the execution updating strategy for deployments by writing each change directly
 * through the unit-of-work executor. Pause and CompleteExecution first save the plan through
 * PersistPlan, which maps the plan's state to deployment state and hands it to the plan persister
 * along with the plan's persistence details. CompleteExecution then raises the completion events
 * and, in a later, separate Execute call, runs cleanup. The started, resumed and cancelled events
 * are each wrapped in ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync. The only state
 * the class holds is the executor, and each Execute call is given the operation cancellation token
 * and the calling method's name.
 */
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Completion;
using Octopus.Core.ExecutionsV2.Starting;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators
{
    public class NonResilientDeploymentUpdatingStrategy : IExecutionUpdatingStrategy
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public NonResilientDeploymentUpdatingStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Pausing only saves the plan's current state, then reports the execution as complete.
        /// </summary>
        public async Task<ExecutionOutcome> Pause(ExecutionPlan plan, ProcessExecutionId processExecutionId, IExecutionCancellation executionCancellation)
        {
            await PersistPlan(plan, executionCancellation);
            return ExecutionOutcome.Complete();
        }

        public async Task<ExecutionOutcome> CompleteExecution(
            ExecutionPlan plan,
            ServerTaskId serverTaskId,
            CorrelationId serverTaskCorrelationId,
            Instant completedAt,
            Instant createdAt,
            ProcessExecutionId processExecutionId,
            IExecutionCancellation executionCancellation
        )
        {
            // The plan is saved before any completion event is raised, so the stored deployment
            // state is written first; if saving throws, no events are raised and no cleanup runs.
            await PersistPlan(plan, executionCancellation);

            await unitOfWorkExecutor.Execute<IDeploymentCompleter, IReadOnlyDocumentStore<Deployment, DeploymentId>>(
                async (executionCompleter, deploymentDocumentStore, ct) =>
                {
                    // The deployment is loaded by converting the plan's ModellingExecutionId with
                    // ToDeploymentId, the same conversion every deployment call in this class
                    // uses.
                    var deployment = await deploymentDocumentStore.GetAsync(plan.ModellingExecutionId.ToDeploymentId(),
                        ct);
                    // The completer receives the loaded deployment, the plan's FailureEncountered
                    // flag and the manifest variables, so success or failure is decided from the
                    // plan state saved above.
                    await executionCompleter.RaiseEvents(completedAt,
                        deployment,
                        plan.State.FailureEncountered,
                        plan.Manifest.Variables,
                        serverTaskCorrelationId,
                        ct);
                },
                executionCancellation.OperationCancellationToken,
                name: nameof(CompleteExecution));

            // Cleanup runs in its own Execute call, after RaiseEvents has returned; if raising the
            // events throws, the exception propagates and cleanup is never reached.
            await unitOfWorkExecutor.Execute<IDeploymentCompleter>(async (executionCompleter, ct) =>
                {
                    await executionCompleter.Cleanup(
                        plan.ModellingExecutionId.ToDeploymentId(),
                        ct
                    );
                },
                executionCancellation.OperationCancellationToken,
                name: nameof(CompleteExecution));

            // Reaching this line means all three steps finished, and the outcome is always
            // Complete.
            return ExecutionOutcome.Complete();
        }

        public async Task<ExecutionOutcome> RaiseStartedOrResumedEvent(ExecutionPlan plan,
            CorrelationId serverTaskCorrelationId, IExecutionCancellation executionCancellation)
        {
            // The work is handed as a delegate to the outcome helper, which supplies the token the
            // unit of work runs with and produces the returned outcome.
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
                async (ct) =>
                {
                    await unitOfWorkExecutor.Execute<ExecutionStartOrResumeEventRaiser>(async (executionStartOrResumeEventRaiser, uowCt) =>
                        {
                            // plan.WasResumed is passed through, so the raiser receives whether
                            // this run is a resume rather than a first start.
                            await executionStartOrResumeEventRaiser.RaiseDeploymentEvent(
                                plan.WasResumed,
                                plan.ModellingExecutionId.ToDeploymentId(),
                                serverTaskCorrelationId,
                                uowCt);
                        },
                        ct, name: nameof(RaiseStartedOrResumedEvent));
                },
                executionCancellation.OperationCancellationToken
            );
        }

        public async Task<ExecutionOutcome> RaiseCancelledEvent(ExecutionPlan plan, ServerTaskId serverTaskId,
            CorrelationId serverTaskCorrelationId, IExecutionCancellation executionCancellation, Instant createdAt,
            ProcessExecutionId processExecutionId)
        {
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
                async (cancellationToken) =>
                {
                    // A DeploymentEvent of type Canceled is published through the mediator inside
                    // a unit of work; here the operation name is passed positionally rather than
                    // by name.
                    await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) => await mediator.Publish(
                            new DeploymentEvent(DeploymentEventType.Canceled, plan.ModellingExecutionId.ToDeploymentId(),
                                serverTaskCorrelationId), ct)
                        , cancellationToken, nameof(RaiseCancelledEvent));
                },
                executionCancellation.OperationCancellationToken);
        }

        async Task PersistPlan(ExecutionPlan plan, IExecutionCancellation executionCancellation)
        {
            // The state mapping and the persistence details are computed before entering the unit
            // of work, so a mapping failure throws before the executor is called.
            var deploymentState = MapFromExecutionsDeploymentStateToDeploymentState.Map(plan.State);

            var planPersistenceDetails = plan.GetPersistenceDetails();

            await unitOfWorkExecutor.Execute<IExecutionPlanPersister>(async (executionCompleter, ct) =>
                {
                    await executionCompleter.Persist(
                        planPersistenceDetails.ExecutionId,
                        planPersistenceDetails.ExecutionType,
                        planPersistenceDetails.ProjectId,
                        deploymentState,
                        planPersistenceDetails.UniqueAcquiredPackageIds,
                        planPersistenceDetails.UniqueAcquiredGitResourceIds,
                        planPersistenceDetails.ExecutionPlanLogContext,
                        planPersistenceDetails.VariableCollection,
                        ct);
                },
                executionCancellation.OperationCancellationToken, name: nameof(PersistPlan));
        }
    }
}
