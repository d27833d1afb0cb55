/*
 * Drives a deployment's persistence and lifecycle events from an ExecutionPlan, and runs each step
 * in its own unit of work. Pause only saves the plan. CompleteExecution saves the plan, then loads
 * the deployment and has the completer raise completion events using the plan's failure flag and
 * manifest variables, and finally runs cleanup in a separate unit of work. Started, resumed and
 * cancelled notifications are published through the mediator as DeploymentEvent values that carry
 * the task log's correlation ID.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.ExecutionsV2.Completion;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionTaskOrchestrators;

/// <summary>
/// The plan, task log and executor are captured by the primary constructor and shared by every
/// instance method.
/// </summary>
public class FROZEN_NonResilientDeploymentUpdatingStrategy(ExecutionPlan plan, ITaskLog taskLog, IUnitOfWorkExecutor unitOfWorkExecutor) : IFROZEN_ExecutionUpdatingStrategy
{
    public async Task Pause(CancellationToken cancellationToken)
    {
        // Pausing saves the plan's current state and raises no event.
        await PersistPlan(cancellationToken);
    }

    public async Task CompleteExecution(Instant timestamp, CancellationToken cancellationToken)
    {
        // The plan is persisted before any completion event is raised, so the stored state already
        // reflects the final outcome when those events fire.
        await PersistPlan(cancellationToken);
        // This overload hands both the completer and a read-only deployment store to one unit of
        // work. The deployment ID comes from the plan's modelling execution ID.
        await unitOfWorkExecutor.Execute<IFROZEN_DeploymentCompleter, IReadOnlyDocumentStore<Deployment, DeploymentId>>(
            async (executionCompleter, deploymentDocumentStore, ct) =>
            {
                var deployment = await deploymentDocumentStore.GetAsync(plan.ModellingExecutionId.ToDeploymentId(), ct);

                // FailureEncountered tells the completer whether the execution failed, and the
                // manifest variables are passed along with it.
                await executionCompleter.RaiseEvents(
                    timestamp,
                    deployment,
                    plan.State.FailureEncountered,
                    plan.Manifest.Variables,
                    taskLog,
                    ct
                );
            },
            cancellationToken,
            "CompleteExecution");

        // Cleanup uses a different completer type in a separate unit of work and starts only after
        // the event-raising unit of work has finished.
        await unitOfWorkExecutor.Execute<IDeploymentCompleter>(async (executionCompleter, ct) =>
                {
                    await executionCompleter.Cleanup(plan.ModellingExecutionId.ToDeploymentId(), ct);
                },
                cancellationToken,
                "CompleteExecution");
    }

    public async Task RaiseStartedOrResumedEvent(CancellationToken cancellationToken)
    {
        await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
            {
                // When WasResumed is true a Resumed event is raised, and otherwise a Started
                // event.
                await FROZEN_RaiseDeploymentEvent(
                    mediator,
                    plan.WasResumed ? DeploymentEventType.Resumed : DeploymentEventType.Started,
                    plan.ModellingExecutionId.ToDeploymentId(),
                    taskLog,
                    ct);
            },
            cancellationToken,
            nameof(RaiseStartedOrResumedEvent));
    }

    public async Task RaiseCancelledEvent(CancellationToken cancellationToken)
    {
        // Only the event is published here; unlike Pause and CompleteExecution, the plan is not
        // persisted.
        await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
            {
                await FROZEN_RaiseDeploymentEvent(
                    mediator,
                    DeploymentEventType.Cancelled,
                    plan.ModellingExecutionId.ToDeploymentId(),
                    taskLog,
                    ct);
            },
            cancellationToken,
            nameof(RaiseCancelledEvent));
    }

    async Task PersistPlan(CancellationToken cancellationToken)
    {
        // The state mapping and the persistence details are computed before the unit of work
        // starts, and the lambda only passes them on.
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
                        ct
                    );
                },
                cancellationToken,
                "PersistPlan");
    }

    /// <summary>
    /// Public and static, so a caller holding a mediator can raise a deployment event without an
    /// instance. The task log's correlation ID is converted into the event's correlation type.
    /// </summary>
    public static async Task FROZEN_RaiseDeploymentEvent(IMediator mediator, DeploymentEventType eventType, DeploymentId deploymentId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var deploymentEvent = new DeploymentEvent(
            eventType,
            deploymentId,
            taskLog.CorrelationId.ToCorrelationId()
        );
        await mediator.Publish(deploymentEvent, cancellationToken);
    }
}
