/*
 * Runs one NServiceBus saga per process execution, stored with SQL saga persistence, that turns
 * incoming commands and integration events into calls on the ProcessExecution aggregate. Most
 * handlers follow the same steps. They open a tracing activity and get fresh ProcessExecutionProps
 * from the factory. Then they load the aggregate through the repository and pass the props, the
 * message and the cancellation token to the aggregate's matching Handle overload. Saga data holds
 * the execution id and a cancellation-requested flag, which lets a cancel that arrives first stop
 * a later start. Start and resume schedule a delayed timeout check. Only the delete command, once
 * the aggregate reports Complete, ends the saga.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using NServiceBus.Persistence.Sql;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.Logging;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using CalvaDor.ExecutionsV2.DomainInfrastructure;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.AccountContribution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Orchestrators;
using Octopus.ServiceBus.Abstractions;
using ActivityTags = Octopus.Core.Infrastructure.OpenTelemetry.ActivityTags;

namespace CalvaDor.ExecutionsV2.Orchestrators;

/// <summary>
/// StartExecutionCommand and CancelProcessExecutionCommand are both declared as starting messages,
/// so either one can create the saga data row. Every other message type is handled only when an
/// instance with a matching ProcessExecutionId already exists. The class keeps almost no logic of
/// its own. The ProcessExecution aggregate decides what each message means. The saga supplies
/// correlation, props, tracing, the timeout scheduling and its two pieces of state.
/// </summary>
[Endpoint("ExecutionsEndpoint")]
[SqlSaga]
public class ProcessExecutionSaga
    : Saga<ProcessExecutionSagaData>,
        IAmStartedByMessages<StartExecutionCommand>,
        IHandleMessages<StartExecutionCommand>,
        IAmStartedByMessages<CancelProcessExecutionCommand>,
        IHandleMessages<CancelProcessExecutionCommand>,
        IHandleMessages<JiraServiceDeskChangeRequestActionCompletedServiceBusEvent>,
        IHandleMessages<ResumeExecutionCommand>,
        IHandleMessages<StartV1PackageAcquisitionInV2SideEffect>,
        IHandleMessages<ScriptStartedServiceBusEvent>,
        IHandleMessages<ScriptStartedServiceBusEventV2>,
        IHandleMessages<SshScriptExecutionFailedServiceBusEvent>,
        IHandleMessages<SshScriptExecutionProgressedServiceBusEvent>,
        IHandleMessages<ScriptStartingFailedServiceBusEvent>,
        IHandleMessages<VerifyStartScriptAtMostOnceWasSuccessfulCommand>,
        IHandleMessages<VerifySshScriptStillRunningCommand>,
        IHandleMessages<ScriptStatusCheckedServiceBusEvent>,
        IHandleMessages<ScriptStatusCheckedServiceBusEventV2>,
        IHandleMessages<ArtifactsCollectedServiceBusEvent>,
        IHandleMessages<ArtifactsCollectionFailedServiceBusEvent>,
        IHandleMessages<ScriptCompletedServiceBusEvent>,
        IHandleMessages<ScriptStatusCheckFailedServiceBusEvent>,
        IHandleMessages<ScriptCompletionFailedServiceBusEvent>,
        IHandleMessages<ScriptCancellationAttemptedServiceBusEvent>,
        IHandleMessages<ScriptCancellationAttemptedServiceBusEventV2>,
        IHandleMessages<ScriptCancellationFailedServiceBusEvent>,
        IHandleMessages<PackageWorkerLeasedSuccessfullyServiceBusEvent>,
        IHandleMessages<PackageWorkerReleasedSuccessfullyServiceBusEvent>,
        IHandleMessages<PackageWorkerReleasingFailedServiceBusEvent>,
        IHandleMessages<ReleasePackageLocksOnPackageWorkerSuccessfulEvent>,
        IHandleMessages<ReleasePackageLocksOnPackageWorkerFailedEvent>,
        IHandleMessages<WorkerLeasedSuccessfullyForStepServiceBusEvent>,
        IHandleMessages<WorkerReleasedForStepSuccessfullyServiceBusEvent>,
        IHandleMessages<WorkerLeasingFailedForStepServiceBusEvent>,
        IHandleMessages<PackageWorkerLeasingFailedServiceBusEvent>,
        IHandleMessages<WorkerReleasingForStepFailedServiceBusEvent>,
        IHandleMessages<PackageRetentionRunSucceededServiceBusEvent>,
        IHandleMessages<PackageRetentionRunFailedServiceBusEvent>,
        IHandleMessages<RunPackageRetentionOnMachineSucceededEvent>,
        IHandleMessages<RunPackageRetentionOnMachineFailedEvent>,
        IHandleMessages<ProcessExecutionTimedOutServiceBusEvent>,
        IHandleMessages<HealthCheckSucceededServiceBusEvent>,
        IHandleMessages<HealthCheckFailedServiceBusEvent>,
        IHandleMessages<EmailSendingSucceededServiceBusEvent>,
        IHandleMessages<EmailSendingFailedServiceBusEvent>,
        IHandleMessages<DeploymentTargetCleanedServiceBusEvent>,
        IHandleMessages<DeploymentTargetCleaningFailedServiceBusEvent>,
        IHandleMessages<OidcTokensGeneratedServiceBusEvent>,
        IHandleMessages<OidcTokenGenerationFailedServiceBusEvent>,
        IHandleMessages<ScriptOutputActionsProcessedEvent>,
        IHandleMessages<ScriptOutputActionsProcessingFailedEvent>,
        IHandleMessages<DelayCompletedSideEffect>,
        IHandleMessages<VerifyExecutionCompletedWithinTimeoutCommand>,
        IHandleMessages<DeleteProcessExecutionCommand>,
        IHandleMessages<ManualInterventionInterruptionCreationSucceededEvent>,
        IHandleMessages<ManualInterventionInterruptionCreationFailedEvent>,
        IHandleMessages<ManualInterventionInterruptionSubmittedEvent>,
        IHandleMessages<ArgoCDApplicationSyncInterruptionCreationSucceededEvent>,
        IHandleMessages<ArgoCDApplicationSyncInterruptionCreationFailedEvent>,
        IHandleMessages<GuidanceInterruptionCreationSucceededEvent>,
        IHandleMessages<GuidanceInterruptionCreationFailedEvent>,
        IHandleMessages<GuidanceInterruptionSubmittedEvent>,
        IHandleMessages<VariableSetPersistenceSucceededEvent>,
        IHandleMessages<VariableSetPersistenceFailedEvent>,
        IHandleMessages<ServerTaskCancelledServiceBusEvent>,
        IHandleMessages<AcquirePackagesSuccessfulEvent>,
        IHandleMessages<AcquirePackageFailedEvent>,
        IHandleMessages<ChildDeploymentCancelledServiceBusEvent>,
        IHandleMessages<ChildDeploymentCreatedServiceBusEvent>,
        IHandleMessages<ChildDeploymentCreationFailedServiceBusEvent>,
        IHandleMessages<ChildDeploymentFailedServiceBusEvent>,
        IHandleMessages<ChildDeploymentInterruptedServiceBusEvent>,
        IHandleMessages<ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent>,
        IHandleMessages<ChildDeploymentSkippedServiceBusEvent>,
        IHandleMessages<ChildDeploymentSucceededServiceBusEvent>,
        IHandleMessages<ChildDeploymentTimedOutServiceBusEvent>,
        IHandleMessages<LinkedInterruptionForChildDeploymentCreatedServiceBusEvent>,
        IHandleMessages<DownloadDependenciesToOctopusCacheSucceededEvent>,
        IHandleMessages<DownloadDependenciesToOctopusCacheFailedEvent>,
        IHandleMessages<OfflineDropOperationSucceededServiceBusEvent>,
        IHandleMessages<OfflineDropOperationFailedServiceBusEvent>,
        IHandleMessages<OfflineDropWriteJournalEntrySucceededServiceBusEvent>,
        IHandleMessages<OfflineDropWriteJournalEntryFailedServiceBusEvent>,
        IHandleMessages<OfflineDropCollectArtifactSucceededServiceBusEvent>,
        IHandleMessages<OfflineDropCollectArtifactFailedServiceBusEvent>,
        IHandleMessages<OfflineDropDeleteStagingDirectorySucceededServiceBusEvent>,
        IHandleMessages<OfflineDropDeleteStagingDirectoryFailedServiceBusEvent>,
        IHandleMessages<ReleasePackageLockSuccessfulEvent>,
        IHandleMessages<ReleasePackageLockFailedEvent>,
        IHandleMessages<OfflineDropGetAllJournalEntriesSucceededServiceBusEvent>,
        IHandleMessages<OfflineDropGetAllJournalEntriesFailedServiceBusEvent>,
        IHandleMessages<OfflineDropDeleteDropLocationSucceededServiceBusEvent>,
        IHandleMessages<OfflineDropDeleteDropLocationFailedServiceBusEvent>,
        IHandleMessages<OfflineDropRemoveJournalEntriesSucceededServiceBusEvent>,
        IHandleMessages<OfflineDropRemoveJournalEntriesFailedServiceBusEvent>,
        IHandleMessages<TriggerArgoCDSyncSucceededServiceBusEvent>,
        IHandleMessages<TriggerArgoCDSyncFailedServiceBusEvent>
{
    // Produces the props that every handler passes to the aggregate. A new instance is requested
    // through CreateProcessExecutionProps on each message and nothing is cached on the saga, so
    // each handler works with whatever the factory returns at that moment.
    readonly IResilientProcessExecutionPropsFactory processExecutionPropsFactory;
    // Read only by the StartExecutionCommand handler, where it supplies the creation time and the
    // base time for the first timeout check. The resume handler takes its base time from the
    // message instead of from this clock.
    readonly IClock clock;
    // Used in two ways: LoadSingle inside GetProcessExecutionByIdOrNull fetches existing
    // aggregates for every handler, and Track registers the aggregate that the start handler
    // builds from scratch.
    IAggregateRepository repository;

    // All three collaborators are supplied from outside; the saga only stores them and neither
    // creates nor disposes any of them.
    public ProcessExecutionSaga(
        IAggregateRepository repository,
        IResilientProcessExecutionPropsFactory processExecutionPropsFactory,
        IClock clock)
    {
        this.repository = repository;
        this.processExecutionPropsFactory = processExecutionPropsFactory;
        this.clock = clock;
    }

    // Tells NServiceBus which saga instance an incoming message belongs to, by matching a property
    // of the message against the ProcessExecutionId column of the saga data.
    protected override void ConfigureHowToFindSaga(SagaPropertyMapper<ProcessExecutionSagaData> mapper)
    {
        // Every mapped message carries the execution id, so a script event for execution X and the
        // start command for X resolve to the one saga row for X. Most messages expose a typed id
        // and need .Value to reach the stored value. The two ScriptOutputActions events already
        // carry the raw value and are mapped directly, which is why their handlers convert it with
        // ToProcessExecutionId. Handled types absent from this list, such as the interruption,
        // child deployment, variable set, server task cancellation and ArgoCD sync events, have no
        // property mapping here, and their handlers read the id from Data instead.
        mapper.MapSaga(saga => saga.ProcessExecutionId)
            .ToMessage<StartExecutionCommand>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ResumeExecutionCommand>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<JiraServiceDeskChangeRequestActionCompletedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<CancelProcessExecutionCommand>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<StartV1PackageAcquisitionInV2SideEffect>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptStartedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptStartedServiceBusEventV2>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<SshScriptExecutionFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<SshScriptExecutionProgressedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptStartingFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<VerifyStartScriptAtMostOnceWasSuccessfulCommand>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<VerifySshScriptStillRunningCommand>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptStatusCheckedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptStatusCheckedServiceBusEventV2>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ArtifactsCollectedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ArtifactsCollectionFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptCompletedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptStatusCheckFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptCompletionFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptCancellationAttemptedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptCancellationAttemptedServiceBusEventV2>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptCancellationFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<PackageWorkerLeasedSuccessfullyServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<PackageWorkerReleasedSuccessfullyServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<PackageWorkerReleasingFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ReleasePackageLocksOnPackageWorkerSuccessfulEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ReleasePackageLocksOnPackageWorkerFailedEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<WorkerLeasedSuccessfullyForStepServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<WorkerReleasedForStepSuccessfullyServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<WorkerLeasingFailedForStepServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<PackageWorkerLeasingFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<WorkerReleasingForStepFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<PackageRetentionRunSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<PackageRetentionRunFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<RunPackageRetentionOnMachineSucceededEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<RunPackageRetentionOnMachineFailedEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ProcessExecutionTimedOutServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<HealthCheckSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<HealthCheckFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<DeploymentTargetCleanedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<DeploymentTargetCleaningFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OidcTokensGeneratedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OidcTokenGenerationFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ScriptOutputActionsProcessedEvent>(msg => msg.ProcessExecutionId)
            .ToMessage<ScriptOutputActionsProcessingFailedEvent>(msg => msg.ProcessExecutionId)
            .ToMessage<DelayCompletedSideEffect>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<EmailSendingSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<EmailSendingFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<VerifyExecutionCompletedWithinTimeoutCommand>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<DeleteProcessExecutionCommand>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<AcquirePackagesSuccessfulEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<AcquirePackageFailedEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<DownloadDependenciesToOctopusCacheSucceededEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<DownloadDependenciesToOctopusCacheFailedEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropOperationSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropOperationFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropWriteJournalEntrySucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropWriteJournalEntryFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropCollectArtifactSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropCollectArtifactFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropDeleteStagingDirectorySucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropDeleteStagingDirectoryFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ReleasePackageLockSuccessfulEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<ReleasePackageLockFailedEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropGetAllJournalEntriesSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropGetAllJournalEntriesFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropDeleteDropLocationSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropDeleteDropLocationFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropRemoveJournalEntriesSucceededServiceBusEvent>(msg => msg.ProcessExecutionId.Value)
            .ToMessage<OfflineDropRemoveJournalEntriesFailedServiceBusEvent>(msg => msg.ProcessExecutionId.Value);
    }

    // Creates or re-creates the aggregate and starts it, unless a cancellation for the same
    // execution was recorded first. Example: CancelProcessExecutionCommand arrives first, sets
    // CancellationHasBeenRequested and publishes a cancelled event. This handler then stores the
    // id and returns without loading, creating, starting or scheduling anything.
    public async Task Handle(StartExecutionCommand command, IMessageHandlerContext context)
    {
        // The trace and span ids travel as strings inside the command and are parsed back here, so
        // this activity links to the sender's trace without reading the message headers the way
        // most other handlers do. A malformed id string throws at this point, before saga data is
        // touched.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            ActivityTraceId.CreateFromString(command.ActivityTraceId.AsSpan()),
            ActivitySpanId.CreateFromString(command.ActivitySpanId.AsSpan()),
            "Handle StartExecutionCommand");
        // Tags the ambient handler activity with the execution owner. The null-conditional call
        // means no tag is added when no handler activity context exists, and handling continues
        // either way.
        HandlerActivityContext.Current?.AddTag(ActivityTags.ResilientExecutionsProcessExecutionOwnerId, command.ExecutionDto.ExecutionOwnerId.Value);
        // Both starting handlers write the id, so the saga row carries it whichever of the two
        // messages created the instance. Handlers for unmapped events depend on this stored value.
        Data.ProcessExecutionId = command.ProcessExecutionId.Value;

        // The flag is persisted in saga data across messages. A cancel handled earlier for this
        // execution therefore still blocks a start that arrives later, including a redelivered
        // start.
        if (Data.CancellationHasBeenRequested)
            //If cancellation has been requested we don't want to start the execution
            return;

        // Built before the lookup because the same props instance is needed by the create or
        // recreate step, by Start and by the timeout calculation further down.
        var processExecutionProps = CreateProcessExecutionProps();

        // Read once so that creation or recreation and the timeout command all use the identical
        // instant; separate clock reads could differ slightly.
        var currentTime = clock.GetCurrentInstant();

        // Uses the null-returning lookup rather than GetProcessExecutionById, because the first
        // start for an id legitimately finds no aggregate.
        var processExecution = await GetProcessExecutionByIdOrNull(command.ProcessExecutionId, context.CancellationToken);
        if (processExecution == null)
        {
            // The static Handle builds a brand-new aggregate from the command, the props and the
            // captured time.
            processExecution = await ProcessExecution.Handle(command, processExecutionProps, currentTime, context.CancellationToken);
            // Only the newly built aggregate is passed to Track. On the other branch the aggregate
            // was obtained from the repository through LoadSingle.
            await repository.Track<ProcessExecution, ProcessExecutionId>(processExecution, context.CancellationToken);
        }
        else
        {
            // When an aggregate with this id already exists, Recreate applies the command to it in
            // place, so no second aggregate is created under the same id.
            await processExecution.Recreate(command, processExecutionProps, currentTime, context.CancellationToken);
        }

        // Runs after both branches, so a created and a recreated aggregate go through the same
        // start path with the same props.
        await processExecution.Start(processExecutionProps, context.CancellationToken);
        // The timeout command is built from currentTime, the instant used for creation, not from
        // the later moment at which the send happens.
        await SendStartTimeoutCommand(currentTime, context, processExecutionProps, processExecution);
        return;
    }

    // Lets the aggregate process the resume command and then schedules a new timeout check. Unlike
    // the start handler, it throws when the aggregate is missing, because there is no create path
    // here.
    public async Task Handle(ResumeExecutionCommand message, IMessageHandlerContext context)
    {
        // Links a new activity to the trace context found in the incoming message headers. The
        // using declaration keeps it open until the method returns.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ResumeExecutionCommand");
        var processExecutionProps = CreateProcessExecutionProps();

        // Fails with an exception through GetProcessExecutionById if the id is unknown, so the
        // message is retried under the endpoint's recoverability settings rather than dropped.
        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        // The aggregate handles the command before any scheduling. If Handle throws, execution
        // never reaches the send below, so a failed attempt schedules no timeout check.
        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);

        // The timeout command is built from message.ResumeTime, not from the clock. Example: with
        // ResumeTime 10:00 and an initial delay of 5 minutes, the command content is based on
        // 10:00 and its delivery is delayed 5 minutes from when it is sent.
        await SendStartTimeoutCommand(message.ResumeTime, context, processExecutionProps, processExecution);
    }

    // Records the cancellation in saga data before anything else. Then either the aggregate
    // handles the cancel, or, when no aggregate exists yet, a cancelled event is published
    // directly.
    public async Task Handle(CancelProcessExecutionCommand command, IMessageHandlerContext context)
    {
        // Traced with the executions-v2 helper that takes the message and context, not with a
        // named activity linked to headers as most handlers are.
        using var activity = ExecutionsActivitySources.ExecutionsV2.BeginTracingForMessageWithContext(command, context);
        Data.ProcessExecutionId = command.ProcessExecutionId.Value;
        // Set even when no aggregate exists, so a StartExecutionCommand for the same id that
        // arrives afterwards returns early in its handler.
        Data.CancellationHasBeenRequested = true;

        var processExecutionProps = CreateProcessExecutionProps();
        // A missing aggregate is expected when the cancel overtakes the start command, so the
        // null-returning lookup is used instead of the throwing one.
        var processExecution = await GetProcessExecutionByIdOrNull(command.ProcessExecutionId, context.CancellationToken);
        if (processExecution == null)
        {
            //given this is a cancellation it's highly possible the actual start execution command hasn't arrived yet
            //as such, we can't just throw an exception here return a cancelled event that might have downstream consequences
            //Sending this event is safe because if the StartExecutionCommand arrives and the process execution aggregate is created
            //it won't process any more messages
            await context.Publish(new ProcessExecutionCancelledServiceBusEvent(command.ProcessExecutionId));
            // Returns without creating an aggregate or touching the repository. The persisted flag
            // is what later stops the start.
            return;
        }

        // With an aggregate present, what cancellation does is decided entirely by the aggregate;
        // the saga only supplies fresh props and the token.
        await processExecution.Handle(processExecutionProps, command, context.CancellationToken);
    }

    // Passes the Jira Service Desk change-request completion to the aggregate. The id comes from
    // the message, which by the mapping equals this saga's stored id. If no aggregate exists,
    // GetProcessExecutionById throws and the message fails rather than being ignored.
    public async Task Handle(JiraServiceDeskChangeRequestActionCompletedServiceBusEvent fact, IMessageHandlerContext context)
    {
        // The activity stays open across the load and the aggregate call, so both appear inside it
        // in traces.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle JiraServiceDeskChangeRequestActionCompletedServiceBusEvent");

        // This handler loads the aggregate before building the props, while others do the reverse.
        // Neither call uses the other's result, so the order has no effect on the outcome.
        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        // The saga keeps no state for this event; what follows from the completed change request
        // is decided by the aggregate.
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Delivers StartV1PackageAcquisitionInV2SideEffect to the aggregate. Although it is a side
    // effect rather than an event, it is correlated and loaded the same way, through its own
    // ProcessExecutionId.
    public async Task Handle(StartV1PackageAcquisitionInV2SideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle StartV1PackageAcquisitionInV2SideEffect");

        var processExecution = await GetProcessExecutionById(sideEffect.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        // An exception from the aggregate propagates out of the saga, so the side effect is
        // retried under the endpoint's recoverability rules and this attempt's saga data changes
        // are not saved.
        await processExecution.Handle(processExecutionProps, sideEffect, context.CancellationToken);
    }

    // Adapts the v1 script-started event with FromV1 and forwards it to the V2 handler. Both
    // versions then share one lookup, one tracing name and one aggregate overload, and the
    // aggregate sees only the V2 shape.
    public async Task Handle(ScriptStartedServiceBusEvent fact, IMessageHandlerContext context)
    {
        await Handle(ScriptStartedServiceBusEventV2.FromV1(fact), context);
    }

    // Receives script-started facts sent as V2 and those converted from v1 above, so a change here
    // affects both message versions.
    public async Task Handle(ScriptStartedServiceBusEventV2 fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptStartedServiceBusEventV2");

        // The aggregate is resolved by the id inside the fact, which the mapping has already
        // matched to this saga instance.
        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed SSH script execution to the aggregate. The saga draws no conclusion from
    // the failure itself; it neither sets a flag nor completes.
    public async Task Handle(SshScriptExecutionFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle SshScriptExecutionFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards SSH script progress reports. The saga adds no deduplication or ordering, so each
    // report reaches the aggregate as delivered, redeliveries included.
    public async Task Handle(SshScriptExecutionProgressedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle SshScriptExecutionProgressedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failure to start a script. Unlike the cancel handler, this one treats a missing
    // aggregate as an error rather than as an expected race.
    public async Task Handle(ScriptStartingFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptStartingFailedServiceBusEvent");

        // Props are built before the aggregate load here; both happen before the aggregate sees
        // the event, so a failure in either leaves the aggregate untouched.
        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Handles a verification command exactly like an event. The saga performs no check of its own
    // and leaves the outcome to the aggregate overload for this command.
    public async Task Handle(VerifyStartScriptAtMostOnceWasSuccessfulCommand fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle VerifyStartScriptAtMostOnceWasSuccessfulCommand");

        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards the SSH still-running check command. Like the other commands received after start,
    // it needs an existing aggregate and throws through GetProcessExecutionById when the id is
    // unknown.
    public async Task Handle(VerifySshScriptStillRunningCommand fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle VerifySshScriptStillRunningCommand");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Converts the v1 status-checked event with FromV1 and reuses the V2 handler below, so the
    // activity is named after the V2 event even when a v1 message arrived.
    public async Task Handle(ScriptStatusCheckedServiceBusEvent fact, IMessageHandlerContext context)
    {
        await Handle(ScriptStatusCheckedServiceBusEventV2.FromV1(fact), context);
    }

    // Single entry point for script status results of both versions. The aggregate overload taking
    // ScriptStatusCheckedServiceBusEventV2 is the only one the saga calls for them.
    public async Task Handle(ScriptStatusCheckedServiceBusEventV2 fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptStatusCheckedServiceBusEventV2");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful artifact collection to the aggregate. Success and failure arrive as
    // separate message types, each mapped and handled independently, so the saga enforces no order
    // between them.
    public async Task Handle(ArtifactsCollectedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ArtifactsCollectedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed artifact collection. The saga makes no retry or fallback decision and
    // passes the failure on unchanged.
    public async Task Handle(ArtifactsCollectionFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ArtifactsCollectionFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a script completion. In this handler the load precedes the props creation, and an
    // exception from either stops the event before the aggregate sees it.
    public async Task Handle(ScriptCompletedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptCompletedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful worker lease for a step. Step and worker details stay inside the
    // message; the saga only resolves the aggregate by ProcessExecutionId.
    public async Task Handle(WorkerLeasedSuccessfullyForStepServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle WorkerLeasedSuccessfullyForStepServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed worker lease for a step to the same aggregate, without any retry, fallback
    // or saga state change here.
    public async Task Handle(WorkerLeasingFailedForStepServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle WorkerLeasingFailedForStepServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed script status check. It has its own aggregate overload, separate from the
    // status-checked event above, and does not pass through the v1 adapter.
    public async Task Handle(ScriptStatusCheckFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptStatusCheckFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed script completion to the aggregate. Like the other failure events, it
    // requires the aggregate to exist.
    public async Task Handle(ScriptCompletionFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptCompletionFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Adapts the v1 cancellation-attempted event through FromV1 and reuses the V2 handler,
    // following the same pattern as the script-started and status-checked adapters.
    public async Task Handle(ScriptCancellationAttemptedServiceBusEvent fact, IMessageHandlerContext context)
    {
        await Handle(ScriptCancellationAttemptedServiceBusEventV2.FromV1(fact), context);
    }

    // Receives cancellation-attempt results of both versions. Nothing here touches
    // CancellationHasBeenRequested; only the CancelProcessExecutionCommand handler writes that
    // flag.
    public async Task Handle(ScriptCancellationAttemptedServiceBusEventV2 fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptCancellationAttemptedServiceBusEventV2");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed script cancellation. Because the saga flag stays as it was, a later
    // StartExecutionCommand check is unaffected by this event.
    public async Task Handle(ScriptCancellationFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptCancellationFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful package worker lease. Package workers have their own lease and release
    // events, separate from the per-step worker events.
    public async Task Handle(PackageWorkerLeasedSuccessfullyServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle PackageWorkerLeasedSuccessfullyServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed package worker lease to the aggregate. Whether the execution continues is
    // decided there; the saga only needs the aggregate to exist.
    public async Task Handle(PackageWorkerLeasingFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle PackageWorkerLeasingFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful package worker release. The release does not end the saga; only the
    // delete command can.
    public async Task Handle(PackageWorkerReleasedSuccessfullyServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle PackageWorkerReleasedSuccessfullyServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed package worker release to the aggregate, which receives the fresh props
    // along with it.
    public async Task Handle(PackageWorkerReleasingFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle PackageWorkerReleasingFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful release of package locks on a package worker. Its ProcessExecutionId
    // serves as both the saga correlation key and the aggregate id.
    public async Task Handle(ReleasePackageLocksOnPackageWorkerSuccessfulEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ReleasePackageLocksOnPackageWorkerSuccessfulEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed release of package locks on a package worker, handled by its own aggregate
    // overload.
    public async Task Handle(ReleasePackageLocksOnPackageWorkerFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ReleasePackageLocksOnPackageWorkerFailedEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful per-step worker release. The parameter is named message rather than
    // fact, which changes nothing about how it is handled.
    public async Task Handle(WorkerReleasedForStepSuccessfullyServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle WorkerReleasedForStepSuccessfullyServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a failed per-step worker release. A missing aggregate throws, so this message is
    // retried instead of lost.
    public async Task Handle(WorkerReleasingForStepFailedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle WorkerReleasingForStepFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a successful package retention run. The aggregate is loaded before the props in
    // this group of retention handlers.
    public async Task Handle(PackageRetentionRunSucceededServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle PackageRetentionRunSucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a failed package retention run to the aggregate without any saga-level handling of
    // the failure.
    public async Task Handle(PackageRetentionRunFailedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle PackageRetentionRunFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a per-machine retention success, a separate message type from the overall retention
    // run events above with its own mapping and overload.
    public async Task Handle(RunPackageRetentionOnMachineSucceededEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle RunPackageRetentionOnMachineSucceededEvent");

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a per-machine retention failure; it is correlated through its own
    // ProcessExecutionId like the success event.
    public async Task Handle(RunPackageRetentionOnMachineFailedEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle RunPackageRetentionOnMachineFailedEvent");

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards the timed-out event to the aggregate. The saga neither marks itself complete nor
    // sets any flag here; only the delete command can end the saga.
    public async Task Handle(ProcessExecutionTimedOutServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ProcessExecutionTimedOutServiceBusEvent");

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a successful health check. After the load, the aggregate's server task id is added
    // as a trace tag.
    public async Task Handle(HealthCheckSucceededServiceBusEvent message, IMessageHandlerContext context)
    {
        // Traced with BeginTracingHandlerMethod, which takes the message and context, rather than
        // a header-linked activity with a fixed name; the failed health check and both email
        // events use the same helper.
        using var activity = ExecutionsActivitySources.ExecutionsV2.BeginTracingHandlerMethod(message, context);
        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a failed health check to the aggregate through its own overload.
    public async Task Handle(HealthCheckFailedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var activity = ExecutionsActivitySources.ExecutionsV2.BeginTracingHandlerMethod(message, context);
        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a successful email send; it is correlated like the others through the id inside the
    // message.
    public async Task Handle(EmailSendingSucceededServiceBusEvent message, IMessageHandlerContext context)
    {
        using var activity = ExecutionsActivitySources.ExecutionsV2.BeginTracingHandlerMethod(message, context);
        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a failed email send. The saga takes no step of its own on failure; the aggregate
    // decides.
    public async Task Handle(EmailSendingFailedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var activity = ExecutionsActivitySources.ExecutionsV2.BeginTracingHandlerMethod(message, context);
        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a successful deployment target clean-up to the aggregate.
    public async Task Handle(DeploymentTargetCleanedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle DeploymentTargetCleanedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a failed deployment target clean-up. An unknown id raises an exception, so the
    // message goes through recoverability.
    public async Task Handle(DeploymentTargetCleaningFailedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle DeploymentTargetCleaningFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards the processed script output actions. This event carries the raw id value, as its
    // mapping shows, so it is converted with ToProcessExecutionId before the lookup.
    public async Task Handle(ScriptOutputActionsProcessedEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptOutputActionsProcessedEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        // Without this conversion the raw value could not be passed to GetProcessExecutionById,
        // which takes the typed id.
        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a failure to process script output actions. Its id is converted exactly as in the
    // success handler above.
    public async Task Handle(ScriptOutputActionsProcessingFailedEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ScriptOutputActionsProcessingFailedEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards generated OIDC tokens to the aggregate. The tokens stay in the message; the saga
    // neither reads nor stores them.
    public async Task Handle(OidcTokensGeneratedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OidcTokensGeneratedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a failure to generate OIDC tokens to the aggregate's overload for that event.
    public async Task Handle(OidcTokenGenerationFailedServiceBusEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OidcTokenGenerationFailedServiceBusEvent");

        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards the completion of a delay. The saga does not schedule this delay; its only delayed
    // send is the timeout check in SendStartTimeoutCommand.
    public async Task Handle(DelayCompletedSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle DelayCompletedSideEffect");

        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // Forwards a timeout verification command to the aggregate. The saga schedules nothing here;
    // only the start and resume handlers call SendStartTimeoutCommand.
    public async Task Handle(VerifyExecutionCompletedWithinTimeoutCommand message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle VerifyExecutionCompletedWithinTimeoutCommand");
        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, message, context.CancellationToken);
    }

    // The only handler that can end the saga. MarkAsComplete runs only when the aggregate reports
    // ExecutionStatus.Complete; otherwise the saga data stays and later messages still correlate.
    public async Task Handle(DeleteProcessExecutionCommand message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle DeleteProcessExecutionCommand");
        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(message.ProcessExecutionId, context.CancellationToken);

        // Unlike the other aggregate overloads used here, this one returns a status that the saga
        // inspects.
        var response = await processExecution.Handle(processExecutionProps, message, context.CancellationToken);

        if (response == ExecutionStatus.Complete)
        {
            // Completing removes the saga data once handling succeeds. Further messages for this
            // id then find no instance, and a later starting message would create a fresh one with
            // the cancellation flag cleared.
            MarkAsComplete();
        }
    }

    // This event type has no property mapping, so the aggregate id comes from
    // Data.ProcessExecutionId, which one of the starting handlers wrote.
    public async Task Handle(ManualInterventionInterruptionCreationSucceededEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ManualInterventionInterruptionCreationSucceededEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        // ToProcessExecutionId turns the stored raw value back into the typed id that the
        // repository lookup expects.
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed manual intervention interruption creation, again loading by the id stored
    // in saga data rather than one carried by the event.
    public async Task Handle(ManualInterventionInterruptionCreationFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ManualInterventionInterruptionCreationFailedEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a submitted manual intervention interruption. Like its creation events, it relies
    // on the stored saga id for the lookup.
    public async Task Handle(ManualInterventionInterruptionSubmittedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ManualInterventionInterruptionSubmittedEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful ArgoCD application sync interruption creation. The aggregate id comes
    // from saga data because this type is not mapped.
    public async Task Handle(ArgoCDApplicationSyncInterruptionCreationSucceededEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ArgoCDApplicationSyncInterruptionCreationSucceededEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed ArgoCD application sync interruption creation, loaded through the stored
    // saga id.
    public async Task Handle(ArgoCDApplicationSyncInterruptionCreationFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ArgoCDApplicationSyncInterruptionCreationFailedEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful guidance interruption creation. The event has no mapping, so the id is
    // read from Data.
    public async Task Handle(GuidanceInterruptionCreationSucceededEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle GuidanceInterruptionCreationSucceededEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed guidance interruption creation to the aggregate identified by the saga's
    // stored id.
    public async Task Handle(GuidanceInterruptionCreationFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle GuidanceInterruptionCreationFailedEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a submitted guidance interruption. As with the other interruption events, the
    // lookup key comes from saga data.
    public async Task Handle(GuidanceInterruptionSubmittedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle GuidanceInterruptionSubmittedEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a server task cancellation. Unlike CancelProcessExecutionCommand, it does not set
    // CancellationHasBeenRequested, so only the aggregate reacts to it.
    public async Task Handle(ServerTaskCancelledServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ServerTaskCancelledServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful variable set persistence, loading the aggregate by the id kept in saga
    // data.
    public async Task Handle(VariableSetPersistenceSucceededEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle VariableSetPersistenceSucceededEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed variable set persistence. A missing aggregate for the stored id throws, as
    // elsewhere.
    public async Task Handle(VariableSetPersistenceFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle VariableSetPersistenceFailedEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards successful package acquisition. This event is mapped, so the id from the message is
    // used directly.
    public async Task Handle(AcquirePackagesSuccessfulEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle AcquirePackagesSuccessfulEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed package acquisition to the aggregate through the id inside the event.
    public async Task Handle(AcquirePackageFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle AcquirePackageFailedEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a cancelled child deployment. The child deployment events are not mapped, so every
    // handler in this group loads by the stored saga id.
    public async Task Handle(ChildDeploymentCancelledServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentCancelledServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a created child deployment to the aggregate of this saga.
    public async Task Handle(ChildDeploymentCreatedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentCreatedServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failure to create a child deployment, resolved through the saga's stored id.
    public async Task Handle(ChildDeploymentCreationFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentCreationFailedServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed child deployment; the saga adds no handling beyond loading and delegating.
    public async Task Handle(ChildDeploymentFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentFailedServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards an interrupted child deployment to the aggregate.
    public async Task Handle(ChildDeploymentInterruptedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentInterruptedServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards the child deployment event whose release should not be deployed, loaded through the
    // stored saga id.
    public async Task Handle(ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a skipped child deployment; nothing in saga data changes.
    public async Task Handle(ChildDeploymentSkippedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentSkippedServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful child deployment. The saga does not complete here, even though the
    // child succeeded.
    public async Task Handle(ChildDeploymentSucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentSucceededServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a timed-out child deployment. It is handled separately from
    // ProcessExecutionTimedOutServiceBusEvent and does not affect the saga's timeout check.
    public async Task Handle(ChildDeploymentTimedOutServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ChildDeploymentTimedOutServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards the creation of a linked interruption for a child deployment, loaded like the other
    // unmapped events through Data.
    public async Task Handle(LinkedInterruptionForChildDeploymentCreatedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle LinkedInterruptionForChildDeploymentCreatedServiceBusEvent");
        var processExecutionProps = CreateProcessExecutionProps();
        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);
        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful dependency download into the cache, correlated through the mapped id
    // carried by the event.
    public async Task Handle(DownloadDependenciesToOctopusCacheSucceededEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle DownloadDependenciesToOctopusCacheSucceededEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed dependency download into the cache to the aggregate.
    public async Task Handle(DownloadDependenciesToOctopusCacheFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle DownloadDependenciesToOctopusCacheFailedEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful offline drop operation. The offline drop handlers load the aggregate
    // before creating the props.
    public async Task Handle(OfflineDropOperationSucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropOperationSucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed offline drop operation to the aggregate through its own overload.
    public async Task Handle(OfflineDropOperationFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropOperationFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful offline drop journal entry write.
    public async Task Handle(OfflineDropWriteJournalEntrySucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropWriteJournalEntrySucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed offline drop journal entry write; the saga does not retry the write
    // itself.
    public async Task Handle(OfflineDropWriteJournalEntryFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropWriteJournalEntryFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful offline drop artifact collection, distinct from the Tentacle artifact
    // collection events handled earlier.
    public async Task Handle(OfflineDropCollectArtifactSucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropCollectArtifactSucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed offline drop artifact collection.
    public async Task Handle(OfflineDropCollectArtifactFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropCollectArtifactFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful deletion of the offline drop staging directory.
    public async Task Handle(OfflineDropDeleteStagingDirectorySucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropDeleteStagingDirectorySucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed deletion of the offline drop staging directory to the aggregate.
    public async Task Handle(OfflineDropDeleteStagingDirectoryFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropDeleteStagingDirectoryFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful single package lock release. It is a separate type from the
    // package-worker lock release events and has its own mapping.
    public async Task Handle(ReleasePackageLockSuccessfulEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ReleasePackageLockSuccessfulEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed single package lock release to the aggregate.
    public async Task Handle(ReleasePackageLockFailedEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle ReleasePackageLockFailedEvent");

        var processExecutionProps = CreateProcessExecutionProps();

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards the successful retrieval of all offline drop journal entries. The entries travel in
    // the event and are not read by the saga.
    public async Task Handle(OfflineDropGetAllJournalEntriesSucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropGetAllJournalEntriesSucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failure to retrieve the offline drop journal entries.
    public async Task Handle(OfflineDropGetAllJournalEntriesFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropGetAllJournalEntriesFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful deletion of the offline drop location.
    public async Task Handle(OfflineDropDeleteDropLocationSucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropDeleteDropLocationSucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed deletion of the offline drop location to the aggregate.
    public async Task Handle(OfflineDropDeleteDropLocationFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropDeleteDropLocationFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful removal of offline drop journal entries.
    public async Task Handle(OfflineDropRemoveJournalEntriesSucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropRemoveJournalEntriesSucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed removal of offline drop journal entries; like the rest of this group, it
    // throws if the aggregate is missing.
    public async Task Handle(OfflineDropRemoveJournalEntriesFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle OfflineDropRemoveJournalEntriesFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(fact.ProcessExecutionId, context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a successful ArgoCD sync trigger. This event is not in the mapper, so the aggregate
    // is loaded by the id stored in saga data.
    public async Task Handle(TriggerArgoCDSyncSucceededServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle TriggerArgoCDSyncSucceededServiceBusEvent");

        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Forwards a failed ArgoCD sync trigger, loaded the same way through Data.ProcessExecutionId.
    public async Task Handle(TriggerArgoCDSyncFailedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle TriggerArgoCDSyncFailedServiceBusEvent");

        var processExecution = await GetProcessExecutionById(Data.ProcessExecutionId.ToProcessExecutionId(), context.CancellationToken);

        var processExecutionProps = CreateProcessExecutionProps();

        await processExecution.Handle(processExecutionProps, fact, context.CancellationToken);
    }

    // Wraps the null-returning lookup for handlers that need an existing aggregate. A missing one
    // becomes a plain Exception naming the id, which fails the message so recoverability can retry
    // it.
    async Task<ProcessExecution> GetProcessExecutionById(ProcessExecutionId processExecutionId, CancellationToken cancellationToken)
    {
        var processExecution = await GetProcessExecutionByIdOrNull(processExecutionId, cancellationToken);
        if (processExecution == null) throw new Exception($"ProcessExecution {processExecutionId} not found");
        return processExecution;
    }

    // The single place where props are made, so every handler receives a new instance straight
    // from the factory.
    ProcessExecutionProps CreateProcessExecutionProps()
    {
        return processExecutionPropsFactory.Create();
    }

    // Schedules the first timeout check as a delayed send. The command is built now and delivered
    // after the configured initial delay.
    static async Task SendStartTimeoutCommand(Instant startTime, IMessageHandlerContext context, ProcessExecutionProps processExecutionProps, ProcessExecution processExecution)
    {
        var delayedCommand = StartTimeoutCheck(processExecutionProps, processExecution, startTime);
        var sendOptions = new SendOptions();
        // DelayDeliveryWith counts from the moment of sending, while startTime only shapes the
        // command content. Example: a 15-minute delay sent at 10:02 delivers around 10:17 even if
        // startTime is 10:00.
        sendOptions.DelayDeliveryWith(delayedCommand.Delay);
        // Sent as a command, not published, and dispatched with the handler's other outgoing
        // messages, so it does not go out if the handler fails after this call.
        await context.Send(delayedCommand.Command, sendOptions);
    }

    // Reads InitialDelayBeforeFirstTimeoutCheck from the resilient props and asks the aggregate to
    // build the timeout command for startTime. GetResilientProcessExecutionPropsOrThrow throws
    // when those props are absent, which fails the start or resume message.
    static DelayedCommand StartTimeoutCheck(ProcessExecutionProps processExecutionProps, ProcessExecution processExecution, Instant startTime)
    {
        var delay = processExecutionProps.GetResilientProcessExecutionPropsOrThrow().OctopusInstanceData.UnresponsiveExecutionTimeouts.InitialDelayBeforeFirstTimeoutCheck;
        // The NodaTime duration is converted to TimeSpan because the delayed send options take a
        // TimeSpan.
        return new DelayedCommand(processExecution.CreateTimeoutCommand(startTime), delay.ToTimeSpan());
    }

    // Every aggregate load in the saga passes through here, so each one is tagged and traced the
    // same way.
    async Task<ProcessExecution?> GetProcessExecutionByIdOrNull(ProcessExecutionId processExecutionId, CancellationToken cancellationToken)
    {
        // The execution id tag is added before loading, so it is present even when the aggregate
        // is missing or the load throws.
        HandlerActivityContext.Current?.AddTag(ActivityTags.ResilientExecutionsProcessExecutionId, processExecutionId.Value);
        // StartActivity returns null when nothing listens to this source, and the using
        // declaration accepts null, so tracing can be off without changing behaviour.
        using var activity = ExecutionsActivitySources.ExecutionsV2.StartActivity("GetProcessExecutionByIdOrNull");
        var processExecution = await repository.LoadSingle<ProcessExecution, ProcessExecutionId>(processExecutionId, cancellationToken);
        // A missing aggregate returns null here; the caller decides whether that is an expected
        // race or an error.
        if (processExecution == null) return null;

        // The server task id tag can only be added once an aggregate is found, because the value
        // is read from it.
        HandlerActivityContext.Current?.AddTag(ActivityTags.ServerTaskId, processExecution.ServerTaskId.Value);
        return processExecution;
    }
}
