/*
 * Routes service bus messages about a process execution to the matching ProcessExecution
 * aggregate, wrapping each entity in RunningProcessExecution before calling its Handle method.
 * StartExecutionCommand is the entry point that creates a new execution: it checks the server
 * task's state, builds the entity through ProcessExecution.HandleAsync, starts it, and adds it to
 * ExecutionsDbContext. Every other handler follows one path: open a tracing activity, load the
 * existing execution by id (or by server task id for cancellation), get ProcessExecutionProps from
 * the factory, and pass props, message and cancellation token to the aggregate. All handlers share
 * one ExecutionsDbContext and none of them saves it, so loaded or added entities are left tracked
 * in that context.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.OpenTelemetry;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Orchestrators
{
    /// <summary>
    /// Each IHandleMessages interface listed here has exactly one matching Handle overload below,
    /// and NServiceBus picks the overload by the incoming message type. Supporting another message
    /// type needs both a new interface entry and a new overload. The dispatcher keeps no
    /// per-execution state between messages. Each execution is read from the database again for
    /// every message.
    /// </summary>
    public class ExecutionAggregateDispatcher :
        IHandleMessages<StartExecutionCommand>,
        IHandleMessages<StartV1PackageAcquisitionInV2SideEffect>,
        IHandleMessages<ScriptStartedServiceBusEvent>,
        IHandleMessages<ScriptStartingFailedServiceBusEvent>,
        IHandleMessages<ScriptStatusCheckedServiceBusEvent>,
        IHandleMessages<ArtifactsCollectedServiceBusEvent>,
        IHandleMessages<ArtifactsCollectionFailedServiceBusEvent>,
        IHandleMessages<ScriptCompletedServiceBusEvent>,
        IHandleMessages<ScriptStatusCheckFailedServiceBusEvent>,
        IHandleMessages<ScriptCompletionFailedServiceBusEvent>,
        IHandleMessages<ScriptCancellationAttemptedServiceBusEvent>,
        IHandleMessages<ScriptCancellationFailedServiceBusEvent>,
        IHandleMessages<ServerTaskCancellingServiceBusEventV2>,
        IHandleMessages<WorkerLeasedSuccessfullyServiceBusEvent>,
        IHandleMessages<WorkerReleasedSuccessfullyServiceBusEvent>,
        IHandleMessages<WorkerReleasingFailedServiceBusEvent>,
        IHandleMessages<WorkerLeasedSuccessfullyForStepServiceBusEvent>,
        IHandleMessages<WorkerReleasedForStepSuccessfullyServiceBusEvent>,
        IHandleMessages<WorkerLeasingFailedForStepServiceBusEvent>,
        IHandleMessages<WorkerLeasingFailedServiceBusEvent>,
        IHandleMessages<WorkerReleasingForStepFailedServiceBusEvent>, 
        IHandleMessages<PackageRetentionRunSucceededServiceBusEvent>, 
        IHandleMessages<PackageRetentionRunFailedServiceBusEvent>,
        IHandleMessages<HealthCheckSucceededServiceBusEvent>,
        IHandleMessages<HealthCheckFailedServiceBusEvent>,
        IHandleMessages<DeploymentTargetCleanedServiceBusEvent>,
        IHandleMessages<DeploymentTargetCleaningFailedServiceBusEvent>,
        IHandleMessages<OidcTokensGeneratedServiceBusEvent>,
        IHandleMessages<OidcTokenGenerationFailedServiceBusEvent>,
        IHandleMessages<ScriptOutputActionsProcessedEvent>,
        IHandleMessages<ScriptOutputActionsProcessingFailedEvent>
    {
        // Shared by every handler on this instance. The lookups read ProcessExecutions through it,
        // and the start handler adds the new entity to it. Entities loaded here stay tracked, so
        // changes the aggregate makes to them remain visible to this context after the handler
        // returns.
        readonly ExecutionsDbContext executionsDbContext;
        // Produces the ProcessExecutionProps passed to every aggregate call. It is asked once per
        // handled message, through CreateProcessExecutionProps.
        readonly ResilientProcessExecutionPropsFactory processExecutionPropsFactory;

        // Read only by the StartExecutionCommand handler, which fetches the server task and checks
        // its state before anything is created.
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        // Supplies the instant that the StartExecutionCommand handler passes to
        // ProcessExecution.HandleAsync. No other handler reads the clock.
        readonly IClock clock;

        public ExecutionAggregateDispatcher(
            ExecutionsDbContext executionsDbContext,
            ResilientProcessExecutionPropsFactory processExecutionPropsFactory,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IClock clock)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.executionsDbContext = executionsDbContext;
            this.processExecutionPropsFactory = processExecutionPropsFactory;
            this.clock = clock;
        }

        // Creates and starts a new process execution for a server task. The steps run in this
        // order: open a span joined to the trace ids in the command, read the server task state
        // and stop if it is terminal, build the entity, start it through the
        // RunningProcessExecution wrapper, and only then add it to the context. Because AddAsync
        // comes last, an exception from HandleAsync or Start leaves nothing tracked for this
        // command.
        public async Task Handle(StartExecutionCommand command, IMessageHandlerContext context)
        {
            // Unlike the other handlers, the parent comes from trace and span id strings carried
            // in the command, not from message headers. CreateFromString expects the W3C hex form:
            // 32 hex characters for the trace id and 16 for the span id. The using declaration
            // keeps the activity open until the method returns.
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
                ActivityTraceId.CreateFromString(command.ActivityTraceId),
                ActivitySpanId.CreateFromString(command.ActivitySpanId),
                $"Handle {nameof(StartExecutionCommand)}");

            // The document is keyed by the string value of the server task id. Only the State of
            // the returned document is used.
            var serverTaskState = (await serverTaskDocumentStore.GetAsync(command.ServerTaskId.Value, context.CancellationToken)).State;

            // The cancellation logic in the Server Task orchestrator might cancel the task while the task is queued. In that case the user will see the task as cancelled.
            // If this happens we should not start the execution as it won't know how to clean up some resources (for example the orchestrator did not request for a worker).
            // All other places where cancellation request events are handled already have a check for this state.
            if (serverTaskState 
                is ServerTaskState.Canceled
                or ServerTaskState.Success
                or ServerTaskState.TimedOut
                or ServerTaskState.Failed)
            {
                // Only these four states stop the handler; any other state goes on to create the
                // execution. Returning normally completes the command without creating a
                // ProcessExecution row, so a later lookup by this server task id finds nothing.
                return;
            }

            // Props are created once, before the entity, so the same instance is used for both
            // HandleAsync and Start.
            var processExecutionProps = await CreateProcessExecutionProps(context);

            // The static HandleAsync builds the ProcessExecution from the command, the props and
            // one instant read here, so the entity receives a single timestamp for this command.
            var processExecution = await ProcessExecution.HandleAsync(command, processExecutionProps, clock.GetCurrentInstant(), context.CancellationToken);

            // The wrapper exposes the aggregate operations. Every handler in this class works
            // through such a wrapper rather than on the entity directly.
            var processExecutionAggregate = new RunningProcessExecution(processExecution);

            // Start runs while the entity is not yet tracked by the context; it is added only on
            // the next line.
            await processExecutionAggregate.Start(processExecutionProps, context.CancellationToken);

            // AddAsync only begins tracking the new entity as Added. This handler does not save
            // the context itself.
            await executionsDbContext.ProcessExecutions.AddAsync(processExecution, context.CancellationToken);
        }

        // Handles a side effect rather than an event, but follows the same path as the events. It
        // loads the execution by the id carried in the message, creates props, and lets the
        // aggregate handle it. The span is linked to the trace context found in the incoming
        // message headers.
        public async Task Handle(StartV1PackageAcquisitionInV2SideEffect sideEffect, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(StartV1PackageAcquisitionInV2SideEffect)}");

            // The lookup uses SingleAsync, so a message naming an id with no matching row throws
            // here, and the aggregate is never called.
            var processExecution = await GetProcessExecutionById(sideEffect.ProcessExecutionId, context.CancellationToken);
            var processExecutionProps = await CreateProcessExecutionProps(context);
            await processExecution.Handle(processExecutionProps, sideEffect, context.CancellationToken);
        }

        // Forwards the script-started fact to the aggregate of the execution it names. Here the
        // execution is loaded before props, while most handlers below create props first. Neither
        // await takes the other's result; both are only inputs to Handle.
        public async Task Handle(ScriptStartedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptStartedServiceBusEvent)}");

            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            var processExecutionProps = await CreateProcessExecutionProps(context);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Same pattern as the other script facts: one span from the message headers, props from
        // the factory, the execution loaded by id, and a single Handle call. The aggregate
        // overload that runs is chosen by the fact's static type.
        public async Task Handle(ScriptStartingFailedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptStartingFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Every status result loads the execution anew from the database, including repeated
        // results for the same execution, since the dispatcher keeps no copy between messages.
        public async Task Handle(ScriptStatusCheckedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptStatusCheckedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Collection success and collection failure go to separate aggregate overloads. The
        // dispatcher itself makes no decision between them.
        public async Task Handle(ArtifactsCollectedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ArtifactsCollectedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Failure counterpart of the artifacts-collected handler, with identical loading and
        // tracing steps.
        public async Task Handle(ArtifactsCollectionFailedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ArtifactsCollectionFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // The lookup runs before props are created here. If the fact's id matches no execution,
        // SingleAsync throws before the factory is asked for anything.
        public async Task Handle(ScriptCompletedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptCompletedServiceBusEvent)}");

            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

            var processExecutionProps = await CreateProcessExecutionProps(context);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Step-level worker lease outcomes carry the execution id directly, so they are routed by
        // id like the script facts, not by server task.
        public async Task Handle(WorkerLeasedSuccessfullyForStepServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerLeasedSuccessfullyForStepServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Failure counterpart of the step lease handler above. It reaches a different aggregate
        // overload through the same steps.
        public async Task Handle(WorkerLeasingFailedForStepServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerLeasingFailedForStepServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Status check failures are routed exactly like successful checks. Only the overload
        // reached on the aggregate differs.
        public async Task Handle(ScriptStatusCheckFailedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptStatusCheckFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Completion failure reaches its own aggregate overload, distinct from
        // ScriptCompletedServiceBusEvent.
        public async Task Handle(ScriptCompletionFailedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptCompletionFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Cancellation attempts reported for a script are routed by execution id. The server-task
        // cancellation handler further down uses a different lookup.
        public async Task Handle(ScriptCancellationAttemptedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptCancellationAttemptedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Failure counterpart of the cancellation-attempted handler, with identical steps.
        public async Task Handle(ScriptCancellationFailedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptCancellationFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // The execution-wide lease messages, whose names lack ForStep, go to their own Handle
        // overloads on the aggregate, kept apart from the per-step ones.
        public async Task Handle(WorkerLeasedSuccessfullyServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerLeasedSuccessfullyServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }
        

        // Execution-wide lease failure, routed by execution id like the success case.
        public async Task Handle(WorkerLeasingFailedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerLeasingFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Execution-wide worker release outcome, forwarded unchanged to the aggregate.
        public async Task Handle(WorkerReleasedSuccessfullyServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerReleasedSuccessfullyServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Failure counterpart of the execution-wide release handler.
        public async Task Handle(WorkerReleasingFailedServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerReleasingFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // The only handler that looks the execution up by server task id and accepts that it may
        // be absent. That happens when the start handler returned early for a terminal task, or
        // when no execution has been created for the task yet.
        public async Task Handle(ServerTaskCancellingServiceBusEventV2 fact, IMessageHandlerContext context)
        {
            // Traces through BeginTracingHandlerMethod with the message and context, a different
            // helper from the header-linking one used by most handlers.
            using var activity = ExecutionV2ActivitySource.Source.BeginTracingHandlerMethod(fact, context);

            var processExecutionProps = await CreateProcessExecutionProps(context);
            // SingleOrDefaultAsync gives null when no row has this server task id and throws when
            // more than one does, so at most one execution per server task is expected.
            var processExecution = await GetExecutionByServerTaskIdOrNull(fact.ServerTaskId, context.CancellationToken);

            if (processExecution == null)
            {
                // With no aggregate to forward to, the dispatcher publishes the cancelled event
                // itself, carrying only the server task id, so subscribers still receive a
                // cancelled event for this task.
                await context.Publish(new ProcessExecutionCancelledServiceBusEvent(fact.ServerTaskId));

                return;
            }

            await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
        }

        // Step-level worker release success, routed by the execution id in the message.
        public async Task Handle(WorkerReleasedForStepSuccessfullyServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerReleasedForStepSuccessfullyServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Step-level worker release failure, handled by the same steps as the success case.
        public async Task Handle(WorkerReleasingForStepFailedServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(WorkerReleasingForStepFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Used only by the cancellation handler. If the query loads related collections,
        // AsSplitQuery has EF Core fetch them with separate SQL queries instead of one joined
        // query. The wrapper is built only when a row is found.
        async Task<RunningProcessExecution?> GetExecutionByServerTaskIdOrNull(ServerTaskId serverTaskId, CancellationToken cancellationToken)
        {
            // The internal activity is disposed at method end, so its span covers just the
            // database query and the wrapping.
            using var activity = ExecutionV2ActivitySource.Source.StartActivity("GetExecutionByServerTaskIdOrNull", ActivityKind.Internal);
            
            var execution = await executionsDbContext.ProcessExecutions
                .AsSplitQuery()
                .SingleOrDefaultAsync(d => d.ServerTaskId == serverTaskId, cancellationToken);
            return execution == null ? null : new RunningProcessExecution(execution);
        }

        // Loads the execution for every id-based handler. SingleAsync throws
        // InvalidOperationException when no row matches, or when more than one does, so unlike the
        // server task lookup this method never returns null and callers use the result without
        // checks.
        async Task<RunningProcessExecution> GetProcessExecutionById(ProcessExecutionId processExecutionId, CancellationToken cancellationToken)
        {
            using var activity = ExecutionV2ActivitySource.Source.StartActivity("GetProcessExecutionById", ActivityKind.Internal);
            
            var execution = await executionsDbContext.ProcessExecutions
                .AsSplitQuery()
                .SingleAsync(d => d.Id == processExecutionId, cancellationToken);

            return new RunningProcessExecution(execution);
        }

        // Package retention results arrive with the execution id and load the execution before
        // props, like ScriptStarted.
        public async Task Handle(PackageRetentionRunSucceededServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(PackageRetentionRunSucceededServiceBusEvent)}");

            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            var processExecutionProps = await CreateProcessExecutionProps(context);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Failure counterpart of the retention handler, with the same order of lookup and props.
        public async Task Handle(PackageRetentionRunFailedServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(PackageRetentionRunFailedServiceBusEvent)}");

            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            var processExecutionProps = await CreateProcessExecutionProps(context);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Health check results use BeginTracingHandlerMethod for tracing, as the cancellation
        // handler does, but are otherwise routed by execution id.
        public async Task Handle(HealthCheckSucceededServiceBusEvent message, IMessageHandlerContext context)
        {
            using var activity = ExecutionV2ActivitySource.Source.BeginTracingHandlerMethod(message, context);

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Failure counterpart of the health check handler, traced the same way.
        public async Task Handle(HealthCheckFailedServiceBusEvent message, IMessageHandlerContext context)
        {
            using var activity = ExecutionV2ActivitySource.Source.BeginTracingHandlerMethod(message, context);

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Deployment target cleanup outcome, forwarded by execution id.
        public async Task Handle(DeploymentTargetCleanedServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(DeploymentTargetCleanedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Failure counterpart of the cleanup handler.
        public async Task Handle(DeploymentTargetCleaningFailedServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(DeploymentTargetCleaningFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // This message carries its execution id as a different type, which is converted with
        // ToProcessExecutionId before the lookup. Otherwise it follows the common path.
        public async Task Handle(ScriptOutputActionsProcessedEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptOutputActionsProcessedEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Needs the same id conversion as the processed event above before the lookup can run.
        public async Task Handle(ScriptOutputActionsProcessingFailedEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(ScriptOutputActionsProcessingFailedEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);
            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }        
        // OIDC token results create props first and then load the execution. The blank line
        // between the steps has no effect on order.
        public async Task Handle(OidcTokensGeneratedServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(OidcTokensGeneratedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);

            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Failure counterpart of the token handler, with identical steps.
        public async Task Handle(OidcTokenGenerationFailedServiceBusEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(OidcTokenGenerationFailedServiceBusEvent)}");

            var processExecutionProps = await CreateProcessExecutionProps(context);

            var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);
            await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
        }

        // Only the context's cancellation token reaches the factory, so the props do not depend on
        // which message is being handled. Every handler calls this once per message.
        async Task<ProcessExecutionProps> CreateProcessExecutionProps(IMessageProcessingContext context)
        {
            return await processExecutionPropsFactory.Create(context.CancellationToken);
        }

        static Dictionary<string, object?> GetActivityTags(ProcessExecutionId processExecutionId)
        {
            return new Dictionary<string, object?>()
            {
                { ActivityTags.ResilientExecutionsProcessExecutionId, processExecutionId }
            };
        }
    }
}
