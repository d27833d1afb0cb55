/*
 * Handles the bus event for a finished process execution by saving its execution plan, completing
 * the deployment or runbook run it belongs to, and then marking the owning server task done. The
 * execution id in the event's persistence details is first tried as a deployment id, and only when
 * no deployment exists is it read as a runbook run id. The steps are awaited in a fixed order:
 * plan persistence, then completion events and cleanup, then the server task update, so the server
 * task is closed last. The server task is found through the stored process execution record rather
 * than through the event's own server task id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.ExecutionsV2.Completion;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions;
using MapFromExecutionPlanLogContextDtoToExecutionPlanLogContext = Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromExecutionPlanLogContextDtoToExecutionPlanLogContext;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using ExecutionPlanPersistenceDetailsDto = CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated.ExecutionPlanPersistenceDetailsDto;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionCompletes
{
    [Endpoint("CoreEndpoint")]
    public class CompleteExecution : IHandleMessages<ProcessExecutionCompletedServiceBusEvent>
    {
        /// <summary>
        /// Stores for the records this handler reads and updates, plus the completers and persister
        /// it delegates to; all are supplied through the constructor and never reassigned.
        /// </summary>
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
        private readonly IDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        private readonly IDeploymentCompleter deploymentCompleter;
        private readonly IRunbookCompleter runbookRunCompleter;
        private readonly IExecutionPlanPersister executionPlanPersister;
        private readonly IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore;


        public CompleteExecution(IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
            IDocumentStore<RunbookRun, string> runbookRunDocumentStore,
            IDeploymentCompleter deploymentCompleter,
            IRunbookCompleter runbookRunCompleter,
            IExecutionPlanPersister executionPlanPersister,
            IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.deploymentCompleter = deploymentCompleter;
            this.runbookRunCompleter = runbookRunCompleter;
            this.executionPlanPersister = executionPlanPersister;
            this.serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;
        }

        public async Task Handle(ProcessExecutionCompletedServiceBusEvent fact, IMessageHandlerContext context)
        {
            // Two activities are opened. This one links to the current activity using the message
            // headers; both are disposed when Handle returns because of `using var`.
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ProcessExecutionCompletedServiceBusEvent");
            // The root activity reuses the trace and span ids carried in the message headers;
            // GetValueOrDefault yields null when a header is absent, so a missing header does not
            // throw here.
            using var activity = ProcessExecutionActivitySource.StartNewRootActivity(
                context.MessageHeaders.GetValueOrDefault("ProcessExecutionTraceId"),
                context.MessageHeaders.GetValueOrDefault("ProcessExecutionSpanId"),
                fact.CreatedAt,
                fact.ProcessExecutionId,
                fact.ServerTaskId,
                Model.ServerTasks.ExecutionPipeline.V2Resilient);

            // Short alias for the event's persistence details, which feed the Persist call below.
            var p = fact.ExecutionPlanPersistenceDetailsDto;

            // The plan is persisted before any completion events are raised. The log context DTO
            // is mapped to the core type first, and the fourth argument is passed as null.
            await executionPlanPersister.Persist(p.ExecutionId, p.ExecutionType, p.ProjectId, null, p.UniqueAcquiredPackageIds, p.UniqueAcquiredGitResourceIds, MapFromExecutionPlanLogContextDtoToExecutionPlanLogContext.Map(fact.ExecutionPlanPersistenceDetailsDto.ExecutionPlanLogContext), p.VariableCollection, context.CancellationToken);

            // GetOrNullAsync lets a missing deployment fall through to the runbook run branch
            // instead of failing.
            var thisDeployment = await deploymentDocumentStore.GetOrNullAsync(fact.ExecutionPlanPersistenceDetailsDto.ExecutionId.ToDeploymentId(), context.CancellationToken);

            if (thisDeployment != null)
            {
                await CompleteTheDeployment(fact, thisDeployment, fact.ServerTaskCorrelationId, context.CancellationToken);
            }
            else
            {
                // Unlike the deployment lookup, this result is not null-checked, so this branch
                // expects the runbook run to exist.
                var thisRunbookRun = await runbookRunDocumentStore.GetAsync(fact.ExecutionPlanPersistenceDetailsDto.ExecutionId.ToRunbookRunId().Value, context.CancellationToken);
                await CompleteTheRunbookRun(fact, thisRunbookRun, fact.ServerTaskCorrelationId, context.CancellationToken);
            }

            await CompleteTheServerTask(fact, context.CancellationToken);
        }

        private async Task CompleteTheDeployment(ProcessExecutionCompletedServiceBusEvent fact, Deployment deployment, CorrelationId serverTaskCorrelationId,
            CancellationToken cancellationToken)
        {
            // Events are raised before Cleanup, with the event's failure flag and variable
            // collection.
            await deploymentCompleter.RaiseEvents(fact.CompletedAt, deployment, fact.FailureEncountered, fact.ExecutionPlanPersistenceDetailsDto.VariableCollection, serverTaskCorrelationId, cancellationToken);
            await deploymentCompleter.Cleanup(deployment.Id, cancellationToken);
        }

        private async Task CompleteTheRunbookRun(ProcessExecutionCompletedServiceBusEvent fact, RunbookRun runbookRun, CorrelationId serverTaskCorrelationId,
            CancellationToken cancellationToken)
        {
            // Same raise-then-cleanup order as the deployment path, using the runbook run
            // completer.
            await runbookRunCompleter.RaiseEvents(fact.CompletedAt, runbookRun, fact.FailureEncountered, fact.ExecutionPlanPersistenceDetailsDto.VariableCollection, serverTaskCorrelationId, cancellationToken);
            await runbookRunCompleter.Cleanup(runbookRun.Id, cancellationToken);
        }

        private async Task CompleteTheServerTask(ProcessExecutionCompletedServiceBusEvent fact, CancellationToken cancellationToken)
        {
            // The process execution record maps the event's process execution id to the server
            // task id; its result is used without a null check.
            var serverTaskProcessExecution = await serverTaskProcessExecutionDocumentStore.Find(fact.ProcessExecutionId, cancellationToken);
            var serverTask = await serverTaskDocumentStore.GetAsync(serverTaskProcessExecution.ServerTaskId.Value, cancellationToken);
            // The event's completion time, error message and cancellation flag are applied to the
            // loaded task, and Update writes the change back to the store.
            serverTask.Done(fact.CompletedAt.ToDateTimeOffset(), fact.ErrorMessage, fact.IsCancellationError);
            await serverTaskDocumentStore.Update(serverTask, cancellationToken);
        }
    }
}
