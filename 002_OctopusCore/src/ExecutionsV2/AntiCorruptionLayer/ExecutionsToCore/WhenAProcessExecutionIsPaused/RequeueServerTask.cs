/*
 * Reacts to a process execution being paused in two ordered steps. First it persists the latest
 * execution plan snapshot, including the deployment state when the event carries one. Then it
 * resolves the server task behind the process execution and asks that task to pause and requeue.
 * The persist is awaited first, so if it throws the server task is left untouched and the message
 * fails.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsPaused;

[Endpoint("CoreEndpoint")]
public class RequeueServerTask : IHandleMessages<ProcessExecutionPausedServiceBusEvent>
{
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly IExecutionPlanPersister executionPlanPersister;
    /// <summary>
    /// Read-only store used solely to resolve a process execution ID to the ID of the server task
    /// that owns it.
    /// </summary>
    readonly IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore;

    public RequeueServerTask(IDocumentStore<ServerTask, string> serverTaskDocumentStore,
                            IExecutionPlanPersister executionPlanPersister,
        IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore)

    {
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.executionPlanPersister = executionPlanPersister;
        this.serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;
    }

    public async Task Handle(ProcessExecutionPausedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ProcessExecutionPausedServiceBusEvent");

        // Update the execution plan details
        var executionPlanDetails = fact.ExecutionPlanPersistenceDetailsDto;
        // The deployment state DTO is optional on this event; when it is absent null is persisted,
        // the same value the initialised handler passes.
        var deploymentState = executionPlanDetails.DeploymentStateDto != null ? MapFromDeploymentStateDtoToDeploymentState.Map(executionPlanDetails.DeploymentStateDto) : null;
        await executionPlanPersister.Persist(executionPlanDetails.ExecutionId,
            executionPlanDetails.ExecutionType,
            executionPlanDetails.ProjectId,
            deploymentState,
            executionPlanDetails.UniqueAcquiredPackageIds,
            executionPlanDetails.UniqueAcquiredGitResourceIds,
            MapFromExecutionPlanLogContextDtoToExecutionPlanLogContext.Map(fact.ExecutionPlanPersistenceDetailsDto.ExecutionPlanLogContext),
            executionPlanDetails.VariableCollection,
            context.CancellationToken);

        // We are pausing so we can requeue the necessary server task here
        await PauseTheServerTask(fact, context.CancellationToken);
    }

    /// <summary>
    /// Loads the ServerTaskProcessExecution to find its ServerTaskId, then loads the server task
    /// itself. Both lookups assume the records exist, since processExecution and ServerTaskId.Value
    /// are dereferenced without checks.
    /// </summary>
    private async Task PauseTheServerTask(ProcessExecutionPausedServiceBusEvent fact,
        CancellationToken cancellationToken)
    {
        // Find the ServerTaskId from the ProcessExecutionId
        var processExecution = await serverTaskProcessExecutionDocumentStore.Find(fact.ProcessExecutionId, cancellationToken);
        var serverTask = await serverTaskDocumentStore.GetAsync(processExecution.ServerTaskId.Value, cancellationToken);
        // TryPauseAndRequeue reports whether it changed the task, and only in that case is the
        // task written back; otherwise no update is issued.
        if (serverTask.TryPauseAndRequeue())
        {
            await serverTaskDocumentStore.Update(serverTask, cancellationToken);
        }
    }
}
