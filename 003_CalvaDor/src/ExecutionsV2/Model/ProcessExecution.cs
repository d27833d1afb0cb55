/*
 * Runs one deployment process as an aggregate that is advanced one message at a time. The static
 * Handle builds an instance from a StartExecutionCommand, and Recreate rebuilds one, by creating
 * an execution plan and seeding the task log state. Start then runs PerformStart: it initializes
 * and persists the plan, logs startup details, resumes any paused steps, and asks a planner for
 * batches of steps. Each batch runs in an ExecutionsOctoParallel, and a completion execution
 * finishes the run. Later messages pass through the instance Handle to resumption, cancellation,
 * deletion or progression of whichever sub-execution is active. Outgoing messages collect in the
 * messages list and the side-effect appender, are read through Messages and are reset with
 * ClearMessages.
 */
using System.Diagnostics;
using NodaTime;
using NServiceBus;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.Licensing;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using Octopus.ServiceBus.Abstractions;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model;

/// <summary>
/// Aggregate whose lifecycle is held in the IsPaused, IsCancelling, IsCancelled, IsCompleted and
/// MarkedForDeletion flags. At most one of three sub-executions is consulted per progression
/// message, in this priority order: ProcessCompletionExecution, ResumeCurrentStepsExecution, then
/// StepsOctoParallel.
/// </summary>
public class ProcessExecution : IAggregate<ProcessExecutionId>
{
    /// <summary>
    /// Creates the aggregate in two passes. The public constructor first gives it a null plan and
    /// empty tags, pools and interruptions. InitializeResilientProcessExecutionAsync then
    /// overwrites every field with the real plan and command data.
    /// </summary>
    public static async Task<ProcessExecution> Handle(StartExecutionCommand command, ProcessExecutionProps props, Instant lastModified, CancellationToken operationCancellationToken)
    {
        // The trace and span ids arrive as hex strings on the command and are parsed here with
        // ActivityTraceId and ActivitySpanId.CreateFromString.
        var processExecution = new ProcessExecution(command.ProcessExecutionId,
                                                    command.ServerTaskDescription,
                                                    command.StartTime,
                                                    command.ServerTaskId,
                                                    command.ExecutionDto.SpaceId,
                                                    command.SpaceName,
                                                    command.ProjectName,
                                                    command.ServerTaskCorrelationId,
                                                    ActivityTraceId.CreateFromString(command.ActivityTraceId.AsSpan()),
                                                    ActivitySpanId.CreateFromString(command.ActivitySpanId.AsSpan()),
                                                    null,
                                                    false,
                                                    false,
                                                    false,
                                                    lastModified);

        // Planning is asynchronous, so it cannot run inside the constructor and is awaited here
        // before the instance is returned.
        await InitializeResilientProcessExecutionAsync(props, processExecution, command, lastModified, operationCancellationToken);

        return processExecution;
    }

    /// <summary>
    /// Shared by the first creation and by Recreate. It builds a fresh TaskLogState list and
    /// SideEffectAppender, writes the task description through a log over them, and creates the
    /// plan with that same log. It then hands the list and appender to the aggregate, so log
    /// entries written during planning are kept in TaskLogStates.
    /// </summary>
    static async Task InitializeResilientProcessExecutionAsync(ProcessExecutionProps props, ProcessExecution processExecution, StartExecutionCommand command, Instant lastModified, CancellationToken operationCancellationToken)
    {
        var taskLogStates = new List<TaskLogState>();
        var logStateProvider = new TaskLogStateProvider(taskLogStates);
        var sideEffectAppender = new SideEffectAppender();
        // The appender is the only appender given to this factory, so entries from this log reach
        // the same side effects that Messages later exposes once the appender belongs to the
        // aggregate.
        ITaskLog serverTaskLog = new TaskLog.TaskLogFactory([sideEffectAppender], logStateProvider).Create(command.ServerTaskCorrelationId);
        serverTaskLog.Info(command.ServerTaskDescription);

        // Planning runs before the aggregate is reinitialized, so a planning exception leaves an
        // instance passed in by Recreate with its previous state.
        var plan = await CreateExecutionPlan(command,
                                             props,
                                             serverTaskLog,
                                             operationCancellationToken);

        // Passes false for completed, paused and marked-for-deletion, so Recreate also clears
        // those flags. Worker pool and interruption DTOs are mapped into domain types here.
        processExecution.InitializeResilientProcessExecution(command.ProcessExecutionId,
                                                             command.ServerTaskDescription,
                                                             command.StartTime,
                                                             command.ServerTaskId,
                                                             command.ExecutionDto.SpaceId,
                                                             command.SpaceName,
                                                             command.ProjectName,
                                                             command.ServerTaskCorrelationId,
                                                             ActivityTraceId.CreateFromString(command.ActivityTraceId.AsSpan()),
                                                             ActivitySpanId.CreateFromString(command.ActivitySpanId.AsSpan()),
                                                             plan,
                                                             false,
                                                             false,
                                                             false,
                                                             lastModified,
                                                             taskLogStates,
                                                             sideEffectAppender,
                                                             command.Tags,
                                                             command.WorkerPoolArguments.Select(MapFromWorkerPoolDtoToExecutionsWorkerPool.Map).ToArray(),
                                                             command.Interruptions.Select(MapFromExecutionsInterruptionDtoToExecutionsInterruption.Map));
    }

    /// <summary>
    /// Assigns the persisted state in one place for both creation paths. It resets
    /// ResumeCurrentStepsExecution and WorkerLeases but does not touch IsCancelling, IsCancelled,
    /// CurrentlyExecutingStepsExecutions, StepsOctoParallel, ProcessCompletionExecution or
    /// FinalStepCompletedAt.
    /// </summary>
    void InitializeResilientProcessExecution(
        ProcessExecutionId id,
        string name,
        Instant created,
        ServerTaskId serverTaskId,
        SpaceId spaceId,
        string spaceName,
        string projectName,
        CorrelationId serverTaskCorrelationId,
        ActivityTraceId traceId,
        ActivitySpanId spanId,
        ExecutionPlan? plan,
        bool isCompleted,
        bool isPaused,
        bool markedForDeletion,
        Instant lastModified,
        List<TaskLogState> taskLogStates,
        SideEffectAppender sideEffectAppender,
        IReadOnlyCollection<TenantTag> tags,
        IReadOnlyCollection<ExecutionsWorkerPool> workerPools,
        IEnumerable<ExecutionsBaseInterruption> interruptions)
    {
        Id = id;
        Name = name;
        Created = created;
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        SpaceName = spaceName;
        ProjectName = projectName;
        ServerTaskCorrelationId = serverTaskCorrelationId;
        TraceId = traceId;
        SpanId = spanId;
        IsCompleted = isCompleted;
        IsPaused = isPaused;
        MarkedForDeletion = markedForDeletion;
        Plan = plan;
        ResumeCurrentStepsExecution = null;
        LastModified = lastModified;
        Tags = tags;
        WorkerPools = workerPools;
        // Each (re)initialization starts with an empty lease set.
        WorkerLeases = new WorkerLeasing.WorkerLeases();
        // Interruptions are merged rather than replaced, so on Recreate the existing entries stay
        // and only entries with new ids are added. Interruptions must already be non-null here.
        SetInterruptions(interruptions);
        TaskLogStates = taskLogStates;
        this.sideEffectAppender = sideEffectAppender;
        // Must run after TaskLogStates and sideEffectAppender are assigned, because the new log
        // factory is built over both of them.
        InitializeV2ServerTaskLog();
    }

    /// <summary>
    /// Constructor that builds a complete aggregate with no tags, pools, interruptions or log
    /// history. The static Handle also uses it as the first pass before real initialization.
    /// </summary>
    public ProcessExecution(ProcessExecutionId id,
                            string name,
                            Instant created,
                            ServerTaskId serverTaskId,
                            SpaceId spaceId,
                            string spaceName,
                            string projectName,
                            CorrelationId serverTaskCorrelationId,
                            ActivityTraceId traceId,
                            ActivitySpanId spanId,
                            ExecutionPlan? plan,
                            bool isCompleted,
                            bool isPaused,
                            bool markedForDeletion,
                            Instant lastModified)
    {
        // Set before delegating because SetInterruptions reads Interruptions to filter duplicates,
        // and it would otherwise be null here.
        Interruptions = [];
        InitializeResilientProcessExecution(
                                            id,
                                            name,
                                            created,
                                            serverTaskId,
                                            spaceId,
                                            spaceName,
                                            projectName,
                                            serverTaskCorrelationId,
                                            traceId,
                                            spanId,
                                            plan,
                                            isCompleted,
                                            isPaused,
                                            markedForDeletion,
                                            lastModified,
                                            [],
                                            new SideEffectAppender(),
                                            [],
                                            [],
                                            []);
    }

    /// <summary>
    /// During refactoring where we transition from one execution model to another where the old model contained
    /// ServerTask state that needs to be copied to the new model.
    /// </summary>
    public ProcessExecution(ProcessExecutionId id,
                            string name,
                            Instant created,
                            ServerTaskId serverTaskId,
                            SpaceId spaceId,
                            string spaceName,
                            string projectName,
                            CorrelationId serverTaskCorrelationId,
                            ActivityTraceId traceId,
                            ActivitySpanId spanId,
                            ExecutionPlan? plan,
                            ITaskLogFactory taskLogFactory,
                            ITaskLog serverTaskLog,
                            IList<ExecutionsBaseInterruption> interruptions)
    {
        // Unlike the other constructors, this takes an existing log factory and server log as
        // given instead of building them over TaskLogStates. Log entries therefore go through the
        // caller's factory until InitializeV2ServerTaskLog is called.
        Id = id;
        Name = name;
        Created = created;
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        SpaceName = spaceName;
        ProjectName = projectName;
        ServerTaskCorrelationId = serverTaskCorrelationId;
        TraceId = traceId;
        SpanId = spanId;
        IsCompleted = false;
        IsPaused = false;
        MarkedForDeletion = false;
        Plan = plan;
        ResumeCurrentStepsExecution = null;
        // No separate modification time is supplied, so the creation instant is used.
        LastModified = created;
        Tags = [];
        WorkerPools = [];
        // Leases are left null on this path. Props builders below pass WorkerLeases on unchanged,
        // so consumers see null rather than an empty set.
        WorkerLeases = null;
        // The caller's list is stored as given, not merged through SetInterruptions, so any
        // duplicate ids in it are kept.
        Interruptions = interruptions;
        TaskLogStates = new List<TaskLogState>();
        this.sideEffectAppender = new SideEffectAppender();
        this.taskLogFactory = taskLogFactory;
        this.serverTaskLog = serverTaskLog;
    }

    /// <summary>
    /// Adds only interruptions whose Id is not already in Interruptions. Example: existing {A} and
    /// incoming {A, B} add only B. Ids repeated within the incoming sequence are compared only with
    /// the existing list, not with each other, so both copies of a new id are added.
    /// </summary>
    void SetInterruptions(IEnumerable<ExecutionsBaseInterruption> interruptions)
    {
        // ToList materializes the filter before AddRange. Without it, the lazy query would
        // enumerate Interruptions while AddRange is appending to it.
        var validInterruptions = interruptions.Where(interruption => Interruptions.All(existingInterruption => existingInterruption.Id != interruption.Id)).ToList();
        Interruptions.AddRange(validInterruptions);
    }

    /// <summary>
    /// Rebuilds the log factory and server task log over the current TaskLogStates and
    /// sideEffectAppender, replacing any factory or log passed in through the refactoring
    /// constructor. Entries written afterwards are stored in TaskLogStates and passed to the
    /// appender.
    /// </summary>
    public void InitializeV2ServerTaskLog()
    {
        var logStateProvider = new TaskLogStateProvider(TaskLogStates);
        taskLogFactory = new TaskLog.TaskLogFactory([sideEffectAppender], logStateProvider);
        serverTaskLog = taskLogFactory.Create(ServerTaskCorrelationId);
    }

    /// <summary>
    /// Rebuilds this instance from a new start command, planning again and resetting its flags. It
    /// refuses while a deletion is pending, so a deleted execution is not revived.
    /// </summary>
    public async Task Recreate(StartExecutionCommand command, ProcessExecutionProps props, Instant lastModified, CancellationToken operationCancellationToken)
    {
        if (MarkedForDeletion)
            throw new ExecutionConcurrencyControlException($"Process execution {Id} is marked for deletion. We will retry recreation later.");

        await InitializeResilientProcessExecutionAsync(props, this, command, lastModified, operationCancellationToken);
    }

    /// <summary>
    /// Planning always runs with the cancelling flag set to false. Only the operation token can
    /// cancel it, because no execution exists yet to be cancelling.
    /// </summary>
    static async Task<ExecutionPlan> CreateExecutionPlan(StartExecutionCommand command,
                                                         ProcessExecutionProps props,
                                                         ITaskLog taskLog,
                                                         CancellationToken operationCancellationToken)
    {
        var executionPlanService = new ResilientExecutionPlanService(command);

        var executionCancellation = props.Seams.GetExecutionCancellation(false, operationCancellationToken);
        return await executionPlanService.CreateOrResumePlan(taskLog, executionCancellation);
    }

    /// <summary>
    /// Routes a message by type. The specific commands and the cancelled event come first, and any
    /// other message is treated as progress for the active sub-execution. LastModified is bumped
    /// after every branch, and only the outcome's status is returned.
    /// </summary>
    public async Task<ExecutionStatus> Handle(ProcessExecutionProps processExecutionProps, IMessage message, CancellationToken operationCancellationToken)
    {
        var outcome = message switch
                      {
                          ResumeExecutionCommand command => await HandleResumption(command, processExecutionProps, operationCancellationToken),
                          CancelProcessExecutionCommand command => await HandleCancellation(processExecutionProps, command, operationCancellationToken),
                          ServerTaskCancelledServiceBusEvent => await HandleServerTaskCancelled(processExecutionProps, operationCancellationToken),
                          DeleteProcessExecutionCommand => await HandleDeleteProcessExecutionCommand(processExecutionProps, operationCancellationToken),
                          _ => await HandleExecutionProgression(processExecutionProps, message, operationCancellationToken),
                      };

        // Runs even when the handler returned early without changing anything, so every handled
        // message writes a new LastModified.
        BumpLastModifiedToEnforceAggregateBoundaryConcurrency(processExecutionProps);

        return outcome.Status;
    }

    /// <summary>
    /// Only a paused execution can resume, and any other state yields a failed outcome without
    /// changing the aggregate. Tags and worker pools are replaced with the command's values, while
    /// interruptions are merged. PerformStart then reruns the whole start sequence: plan
    /// initialization, started-or-resumed event, resumption of paused steps and planning of the
    /// next batch.
    /// </summary>
    async Task<ExecutionOutcome> HandleResumption(ResumeExecutionCommand command, ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        if (!IsPaused)
            return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError("Tried to resume an execution that was not paused"));

        Tags = command.Tags;
        WorkerPools = command.WorkerPoolArguments.Select(MapFromWorkerPoolDtoToExecutionsWorkerPool.Map).ToList();
        SetInterruptions(command.Interruptions.Select(MapFromExecutionsInterruptionDtoToExecutionsInterruption.Map));

        // Cleared before PerformStart because ExecuteNextSteps returns no steps while IsPaused is
        // set.
        IsPaused = false;

        return await PerformStart(processExecutionProps, operationCancellationToken);
    }

    /// <summary>
    /// Repeated cancellation requests have no effect once cancelling, cancelled or completed, so
    /// the cancellation is logged once. The command is then passed on as a progression message, so
    /// the active sub-execution receives it with IsCancelling already true.
    /// </summary>
    async Task<ExecutionOutcome> HandleCancellation(ProcessExecutionProps processExecutionProps, CancelProcessExecutionCommand command, CancellationToken operationCancellationToken)
    {
        if (IsCancelling || IsCancelled || IsCompleted)
            return ExecutionOutcome.Executing();

        serverTaskLog.LogTaskCancellation();
        IsCancelling = true;

        return await HandleExecutionProgression(processExecutionProps, command, operationCancellationToken);
    }

    /// <summary>
    /// Unlike the cancel command, this does not check IsCancelling and writes no cancellation log
    /// entry. It replaces any completion execution already in progress with the variant that skips
    /// the cancelled-deployment event.
    /// </summary>
    async Task<ExecutionOutcome> HandleServerTaskCancelled(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        if (IsCompleted)
            return ExecutionOutcome.Complete();

        IsCancelling = true;
        var executionCancellation = processExecutionProps.Seams.GetExecutionCancellation(IsCancelling, operationCancellationToken);
        return await FinaliseDeploymentDueToCancellationButDoNotRaiseCancelledDeploymentEvent(processExecutionProps,
                                                                                             executionCancellation);
    }

    /// <summary>
    /// A running execution is never deleted; the caller gets Executing back. Once completed,
    /// deletion happens only when the feature toggle is on. It sets MarkedForDeletion, which blocks
    /// Recreate, and queues a side effect. Complete is returned either way.
    /// </summary>
    async Task<ExecutionOutcome> HandleDeleteProcessExecutionCommand(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        if (!IsCompleted)
            return ExecutionOutcome.Executing();

        var featureToggleIsEnabled = await processExecutionProps.ExecutionFeatureToggles
                                                                .DeleteProcessExecutionAfterCompletionFeatureToggle
                                                                .IsEnabled(operationCancellationToken);

        if (featureToggleIsEnabled)
        {
            MarkedForDeletion = true;

            messages.Add(new DeleteProcessExecutionSideEffect(Id));
        }

        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// Advances the active sub-execution with the incoming message. A completed aggregate ignores
    /// the message. Otherwise the completion execution takes priority, then a step resumption, then
    /// the running parallel batch. With none active the result is Complete.
    /// </summary>
    async Task<ExecutionOutcome> HandleExecutionProgression(ProcessExecutionProps processExecutionProps, IMessage message, CancellationToken operationCancellationToken)
    {
        if (IsCompleted)
            return ExecutionOutcome.Complete();

        var currentInstant = processExecutionProps.OctopusInstanceEnvironment.Clock.GetCurrentInstant();

        // Log entries carried by the message are written through the aggregate's factory before
        // any sub-execution handles the message.
        message.WriteTaskLogs(taskLogFactory);

        // While finalization is in progress no steps run. The completion execution alone consumes
        // the message, and its outcome clears it and finalizes the flags once complete.
        if (ProcessCompletionExecution != null)
        {
            var processCompletionExecutionProps = await GetProcessCompletionExecutionProps(processExecutionProps, operationCancellationToken);
            var executionCancellation = processExecutionProps.Seams.GetExecutionCancellation(IsCancelling, operationCancellationToken);
            var executionOutcome = await ProcessCompletionExecution.Handle(processCompletionExecutionProps,
                                                                           message,
                                                                           executionCancellation);

            return ProgressWithProcessCompletionExecutionOutcome(executionOutcome);
        }

        // Stamped on every message that reaches step handling, so it holds the time of the most
        // recent step progress before finalization began.
        FinalStepCompletedAt = currentInstant;

        // A resumption in progress blocks new batches. When its outcome is no longer Executing,
        // ProgressCurrentlyRunningExecution clears it and asks the planner for the next steps.
        if (ResumeCurrentStepsExecution != null)
        {
            var stepResumptionExecutionProps = await GetStepResumptionProps(processExecutionProps, operationCancellationToken);
            var executionCancellation = processExecutionProps.Seams.GetExecutionCancellation(IsCancelling, operationCancellationToken);
            var stepResumptionExecutionOutcome = await ResumeCurrentStepsExecution.Handle(stepResumptionExecutionProps, message,
                                                                                          executionCancellation);

            return await ProgressCurrentlyRunningExecution(stepResumptionExecutionOutcome, processExecutionProps, executionCancellation);
        }

        // Props, and with them a new planner, are rebuilt for each message, while the list of
        // running steps is shared with the parallel execution.
        if (StepsOctoParallel != null)
        {
            var executionCancellation = processExecutionProps.Seams.GetExecutionCancellation(IsCancelling, operationCancellationToken);
            var executionOutcome = await StepsOctoParallel.Handle(await CreateOctoParallelProps(processExecutionProps, operationCancellationToken), message, executionCancellation);

            return await ProgressCurrentlyRunningExecution(executionOutcome, processExecutionProps, executionCancellation);
        }

        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// Wraps the step props, the same CurrentlyExecutingStepsExecutions list instance and a fresh
    /// slot processor for one call into the parallel execution.
    /// </summary>
    async Task<OctoParallelProps<StepExecutionProps, StepExecutionBase>> CreateOctoParallelProps(ProcessExecutionProps props, CancellationToken cancellationToken)
    {
        return new OctoParallelProps<StepExecutionProps, StepExecutionBase>(await GetStepExecutionProps(props, cancellationToken),
                                                                            CurrentlyExecutingStepsExecutions,
                                                                            taskLogFactory,
                                                                            new ParallelSlotProcessor());
    }

    /// <summary>
    /// The 'Messages' are collected by the ExecutionProcessingStrategy, persisted as part of the unit of work and then dispatched
    /// immediately following the unit of work being committed.
    ///
    /// Because multiple activities can run within a single unit of work, clearing messages between activities
    /// is important to avoid sending the same messages multiple times - which may cause weird side-effects.
    /// </summary>
    public void ClearMessages()
    {
        // Both sources that Messages reads are cleared, so neither explicit messages nor log side
        // effects are sent twice.
        messages.Clear();
        sideEffectAppender.Clear();
    }

    /// <summary>
    /// Reads the environment clock, so tests that control the clock also control this value.
    /// </summary>
    void BumpLastModifiedToEnforceAggregateBoundaryConcurrency(ProcessExecutionProps processExecutionProps)
    {
        var currentInstant = processExecutionProps.OctopusInstanceEnvironment.Clock.GetCurrentInstant();
        LastModified = currentInstant;
    }

    /// <summary>
    /// Combines step props with the server log and the live Interruptions list, so a resumption
    /// sees any interruptions merged before this call.
    /// </summary>
    public async Task<StepResumptionExecutionProps> GetStepResumptionProps(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        return new StepResumptionExecutionProps(
                                                await GetStepExecutionProps(processExecutionProps, operationCancellationToken),
                                                serverTaskLog,
                                                processExecutionProps.ActionResumptionExecutionFactory,
                                                Interruptions);
    }

    /// <summary>
    /// IsCancelling and IsPaused are passed by value, so the completion execution sees their state
    /// at the moment these props are built. Each call also creates a new planner.
    /// </summary>
    public async Task<ProcessCompletionExecutionProps> GetProcessCompletionExecutionProps(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        var deploymentPlanner = await CreateDeploymentPlanner(processExecutionProps, operationCancellationToken);

        return new ProcessCompletionExecutionProps(taskLogFactory,
                                                   serverTaskLog,
                                                   Plan,
                                                   processExecutionProps.OctopusInstanceEnvironment,
                                                   Created,
                                                   processExecutionProps.Seams,
                                                   processExecutionProps.TaskContext,
                                                   processExecutionProps.ExecutionFeatureToggles,
                                                   processExecutionProps.ReadModels,
                                                   processExecutionProps.ActionResumptionExecutionFactory,
                                                   Id,
                                                   ServerTaskId,
                                                   WorkerLeases,
                                                   IsCancelling,
                                                   IsPaused,
                                                   ExecutionMetrics,
                                                   deploymentPlanner);
    }

    /// <summary>
    /// Each call creates a new planner and guidance state and a pauser bound to this aggregate, so
    /// all state that must survive between messages lives in Plan and in the aggregate itself.
    /// </summary>
    public async Task<StepExecutionProps> GetStepExecutionProps(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        var deploymentPlanner = await CreateDeploymentPlanner(processExecutionProps, operationCancellationToken);
        var guidanceState = CreateGuidanceState();

        return await processExecutionProps.Seams.StepExecutionPropsFactory.Create(
                                                                                  Plan,
                                                                                  guidanceState,
                                                                                  deploymentPlanner,
                                                                                  taskLogFactory,
                                                                                  processExecutionProps.TaskContext,
                                                                                  processExecutionProps.Seams.ProcessExecutionPauserFactory.Create(this),
                                                                                  Tags,
                                                                                  processExecutionProps,
                                                                                  Id,
                                                                                  WorkerLeases,
                                                                                  SpaceId,
                                                                                  SpaceName,
                                                                                  ProjectName,
                                                                                  ServerTaskCorrelationId,
                                                                                  ExecutionMetrics,
                                                                                  operationCancellationToken);
    }

    /// <summary>
    /// Reads Plan.Execution, so Plan must be set; a null Plan throws NullReferenceException here.
    /// Guided failure is configured from the execution and tagged with its execution, project and
    /// environment ids.
    /// </summary>
    GuidanceState CreateGuidanceState()
    {
        var guidanceState = new GuidanceState();
        var dtoExecution = Plan.Execution;
        guidanceState.SetMaintenanceModeIsEnabled(dtoExecution.UseGuidedFailure, serverTaskLog);
        guidanceState.SetRelatedTo(dtoExecution.Id.Value, dtoExecution.ProjectId.Value, dtoExecution.EnvironmentId.Value);
        return guidanceState;
    }

    /// <summary>
    /// Builds controller props around a new planner over the current Plan and Tags.
    /// </summary>
    async Task<ExecutionTaskControllerServiceProps> GetExecutionTaskControllerServiceProps(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        var deploymentPlanner = await CreateDeploymentPlanner(processExecutionProps, operationCancellationToken);

        return processExecutionProps.Seams.ExecutionTaskControllerServicePropsFactory.Create(Plan, deploymentPlanner, taskLogFactory, Tags, processExecutionProps);
    }

    /// <summary>
    /// Entry point for the first run. It registers the start with the completion strategy and then
    /// performs the same start sequence that resumption uses. Resumption through Handle skips the
    /// StartExecution call.
    /// </summary>
    public async Task<ExecutionOutcome> Start(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        processExecutionProps.Seams.ExecutionCompletionStrategy.StartExecution(Id, serverTaskLog);

        var outcome = await PerformStart(processExecutionProps, operationCancellationToken);

        BumpLastModifiedToEnforceAggregateBoundaryConcurrency(processExecutionProps);

        return outcome;
    }

    /// <summary>
    /// Runs the start sequence in a fixed order. Plan initialization comes first, and a failure
    /// there finalizes immediately with an initialization-failure event. Initialize and paused-step
    /// resumption then run, and their outcomes are combined before any error or cancellation check.
    /// The first batch of steps starts only when both have completed.
    /// </summary>
    async Task<ExecutionOutcome> PerformStart(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        // The cancellation is built once, from IsCancelling as it stands at the start of this run.
        var executionCancellation = processExecutionProps.Seams.GetExecutionCancellation(IsCancelling, operationCancellationToken);

        var initializePlanError = await InitializePlan(processExecutionProps, executionCancellation);

        if (initializePlanError != null)
            return await FinalizeDeploymentDueToInitializationFailure(processExecutionProps, initializePlanError, executionCancellation);

        var executionTaskControllerServiceProps = await GetExecutionTaskControllerServiceProps(processExecutionProps, operationCancellationToken);
        // Created for the current Tags; it is shared by Initialize and ExecuteNextSteps within
        // this run.
        var executionTaskControllerService  = processExecutionProps.Seams.ExecutionTaskControllerServiceFactory.Create(Tags);
        var initializeOutcome = await Initialize(
                                                 processExecutionProps,
                                                 executionTaskControllerService,
                                                 executionTaskControllerServiceProps,
                                                 executionCancellation);

        // Runs even when Initialize returned an error, because errors are checked only after the
        // two outcomes are combined.
        var resumptionOutcome = await ResumeAnyPausedSteps(processExecutionProps, executionCancellation);

        var executionOutcome = ExecutionOutcome.Aggregate(initializeOutcome, resumptionOutcome);

        // Messages are collected before the error check, so events raised during initialization
        // are still sent on the failure path.
        AddMessagesFromOutcome(executionOutcome);

        if (executionOutcome.HasError)
            return await FinaliseDeploymentDueToFailure(processExecutionProps, executionOutcome.ExecutionError!, executionCancellation);

        if (executionCancellation.IsExecutionCancelling())
            return await FinaliseDeploymentDueToCancellation(processExecutionProps, executionCancellation);

        // An outcome that is not complete, for example a resumption still waiting, ends this run.
        // Later messages reach the resumption branch in HandleExecutionProgression.
        if (!executionOutcome.IsComplete)
            return executionOutcome;

        var nextStepsResult = await ExecuteNextSteps(processExecutionProps, executionTaskControllerService, executionTaskControllerServiceProps, executionCancellation);

        if (nextStepsResult.HasError)
            return await FinaliseDeploymentDueToFailure(processExecutionProps, nextStepsResult.Error!, executionCancellation);

        if (executionCancellation.IsExecutionCancelling())
            return await FinaliseDeploymentDueToCancellation(processExecutionProps, executionCancellation);

        // The previous batch is cleared before either completing or starting the next batch, so
        // the two never overlap.
        ClearCurrentlyExecutingSteps();

        // A null value means either no more planned steps or a pause. In the paused case
        // DeploymentCompleted still runs, but FinalizeStateAfterCompletion then leaves IsCompleted
        // false because IsPaused is set.
        if (nextStepsResult.Value == null)
            return await DeploymentCompleted(processExecutionProps, executionCancellation);

        // A non-null but empty list, when every current step was removed for lacking targets, also
        // takes this path and starts an empty batch.
        var startExecutingStepsOutcome = await StartExecutingSteps(processExecutionProps, nextStepsResult.Value, executionCancellation);

        return await ProgressCurrentlyRunningExecution(startExecutingStepsOutcome, processExecutionProps, executionCancellation);
    }

    /// <summary>
    /// Clears the running list in place, which is the instance held by earlier parallel props, and
    /// drops the parallel execution.
    /// </summary>
    void ClearCurrentlyExecutingSteps()
    {
        CurrentlyExecutingStepsExecutions.Clear();
        StepsOctoParallel = null;
    }

    /// <summary>
    /// Replaces the running list and starts a new parallel execution with no parallelism cap. A
    /// failing step does not stop the other steps of the batch from being started.
    /// </summary>
    async Task<ExecutionOutcome> StartExecutingSteps(
        ProcessExecutionProps processExecutionProps,
        IEnumerable<StepExecutionBase> steps,
        IExecutionCancellation executionCancellation)
    {
        CurrentlyExecutingStepsExecutions = steps.ToList();
        StepsOctoParallel = new ExecutionsOctoParallel();

        return await StepsOctoParallel.Start(await CreateOctoParallelProps(processExecutionProps, executionCancellation.OperationCancellationToken),
                                             MaxParallelism.Unlimited,
                                             OnTaskFailure.ContinueStartingNewTasks,
                                             executionCancellation,
                                             false);
    }

    /// <summary>
    /// Queues a failed-initialization event with the failure time, creation time, id and error
    /// message ahead of the standard failure finalization, so both are sent.
    /// </summary>
    async Task<ExecutionOutcome> FinalizeDeploymentDueToInitializationFailure(ProcessExecutionProps processExecutionProps, KnownExecutionError initializeError, IExecutionCancellation executionCancellation)
    {
        var initializedFailureTime = processExecutionProps.OctopusInstanceEnvironment.Clock.GetCurrentInstant();

        var executionFailedEvent = new ProcessExecutionFailedInitializationServiceBusEvent(
                                                                                      ServerTaskId,
                                                                                      initializedFailureTime,
                                                                                      Created,
                                                                                      Id,
                                                                                      initializeError.Message);
        messages.Add(executionFailedEvent);

        return await FinaliseDeploymentDueToFailure(processExecutionProps, initializeError, executionCancellation);
    }

    /// <summary>
    /// Returns the planner's error without persisting anything. On success it persists the plan
    /// details and state and queues the events the persistence strategy produced. A null return
    /// means the plan is ready.
    /// </summary>
    async Task<KnownExecutionError?> InitializePlan(ProcessExecutionProps processExecutionProps, IExecutionCancellation executionCancellation)
    {
        var deploymentPlanner = await CreateDeploymentPlanner(processExecutionProps, executionCancellation.OperationCancellationToken);
        var executionPlanError = await deploymentPlanner.Initialize(serverTaskLog, executionCancellation);

        if (executionPlanError != null)
            return executionPlanError;

        var persistenceDetails = Plan.GetPersistenceDetails();
        var generatedEvents = await processExecutionProps.Seams.ExecutionPlanPersistenceStrategy.Persist(persistenceDetails, Plan.State, executionCancellation);
        messages.AddRange(generatedEvents);

        _ = Plan.State.PlannedSteps.Select(p => p.LogContext.CorrelationId).ToList();
        return null;
    }

    /// <summary>
    /// Drives batches until one stays Executing or the run ends. Each pass collects the outcome's
    /// messages, returns while still Executing, and finalizes on cancellation. Otherwise it plans
    /// the next batch, finishing on error or when no steps remain. A batch that finishes within the
    /// same call loops straight into planning the next one.
    /// </summary>
    async Task<ExecutionOutcome> ProgressCurrentlyRunningExecution(ExecutionOutcome executionOutcome, ProcessExecutionProps processExecutionProps, IExecutionCancellation executionCancellation)
    {
        // One controller service serves the whole loop. Its props are rebuilt on each pass because
        // each pass needs a new planner over the advanced plan.
        var executionTaskControllerService = processExecutionProps.Seams.ExecutionTaskControllerServiceFactory.Create(Tags);

        while (true)
        {
            AddMessagesFromOutcome(executionOutcome);

            if (executionOutcome.Status == ExecutionStatus.Executing)
                return executionOutcome;

            if (executionCancellation.IsExecutionCancelling())
                return await FinaliseDeploymentDueToCancellation(processExecutionProps, executionCancellation);

            // Cleared once the current outcome has finished, so a completed resumption is not
            // handed later messages.
            ResumeCurrentStepsExecution = null;
            var taskControllerServiceProps = await GetExecutionTaskControllerServiceProps(processExecutionProps, executionCancellation.OperationCancellationToken);
            var nextStepsResult = await ExecuteNextSteps(processExecutionProps, executionTaskControllerService, taskControllerServiceProps, executionCancellation);

            if (nextStepsResult.HasError)
                return await FinaliseDeploymentDueToFailure(processExecutionProps, nextStepsResult.Error!, executionCancellation);

            if (executionCancellation.IsExecutionCancelling())
                return await FinaliseDeploymentDueToCancellation(processExecutionProps, executionCancellation);

            ClearCurrentlyExecutingSteps();

            if (nextStepsResult.Value == null)
                return await DeploymentCompleted(processExecutionProps, executionCancellation);

            executionOutcome = await StartExecutingSteps(processExecutionProps, nextStepsResult.Value, executionCancellation);
        }
    }

    /// <summary>
    /// Collects the outcome's messages into the list that Messages exposes.
    /// </summary>
    void AddMessagesFromOutcome(ExecutionOutcome executionOutcome)
    {
        messages.AddRange(executionOutcome.Messages);
    }

    /// <summary>
    /// Each call builds a new planner over the current Plan, Tags and WorkerPools. It is cheap to
    /// discard because progress is recorded in Plan, not in the planner.
    /// </summary>
    async Task<BaseExecutionPlanner> CreateDeploymentPlanner(ProcessExecutionProps processExecutionProps, CancellationToken operationCancellationToken)
    {
        var preloadedTaskLogStackFactory = new PreloadedTaskLogStackFactory(serverTaskLog);
        return await processExecutionProps.Seams.ExecutionPlannerFactory.Create(
                                                                                 Plan,
                                                                                 taskLogFactory,
                                                                                 preloadedTaskLogStackFactory,
                                                                                 Tags,
                                                                                 WorkerPools,
                                                                                 operationCancellationToken);
    }

    /// <summary>
    /// Logs the initiator and raises the started-or-resumed event. If raising the event fails, its
    /// outcome is returned at once and the license, target and guidance steps are skipped.
    /// Otherwise the returned outcome is the event outcome, whose messages the caller collects.
    /// </summary>
    async Task<ExecutionOutcome> Initialize(
        ProcessExecutionProps processExecutionProps,
        IExecutionTaskControllerService executionTaskControllerService,
        ExecutionTaskControllerServiceProps props,
        IExecutionCancellation executionCancellation)
    {
        var executionUpdatingStrategy = processExecutionProps.Seams.ExecutionUpdatingStrategy;
        var plan = props.DeploymentPlan;
        this.LogInitiatorOnExecutionStart(plan);
        var raiseEventOutcome = await executionUpdatingStrategy.RaiseStartedOrResumedEvent(plan, serverTaskLog.CorrelationId.ToCorrelationId(), executionCancellation);
        if (raiseEventOutcome.HasError)
            return raiseEventOutcome;

        await LogCurrentLicenseMessages(props.LicenseCheckerFacade, executionCancellation);

        await LogSpecificMachines(executionTaskControllerService, props, executionCancellation);
        await ConfigureGuidance(executionTaskControllerService, plan.Execution, executionCancellation);

        serverTaskLog.Verbose(plan.Execution.UseGuidedFailure ? "Guided failure is enabled for this task" : "Guided failure is not enabled for this task");

        return raiseEventOutcome;
    }

    /// <summary>
    /// A resumed plan skips this, so the initiator is logged only on the first start, and only when
    /// the created-by variable has a value.
    /// </summary>
    void LogInitiatorOnExecutionStart(ExecutionPlan plan)
    {
        ITaskLog taskLog = serverTaskLog;
        if (plan.WasResumed) return;
        var variableDictionary = plan.Manifest.Variables.ToDictionary();
        var createdBy = variableDictionary.GetRaw(SpecialVariables.Deployment.CreatedBy.DisplayName);
        if (createdBy != null) taskLog.Verbose("Initiated by: " + createdBy);
    }

    /// <summary>
    /// Writes each license message at a log level matched to its disposition. Warning and Error map
    /// to their own categories, and any other disposition is logged as Info.
    /// </summary>
    async Task LogCurrentLicenseMessages(LicenseCheckerFacade licenseChecker, IExecutionCancellation executionCancellation)
    {
        var checkedLicense = await licenseChecker.CheckCurrentLicense(executionCancellation.OperationCancellationToken);
        var licenseMessages = checkedLicense.LicenseMessages;
        foreach (var licenseMessage in licenseMessages)
        {
            var type = licenseMessage.Disposition switch
                       {
                           ExecutionsLicenseMessageDisposition.Warning => LogCategory.Warning,
                           ExecutionsLicenseMessageDisposition.Error => LogCategory.Error,
                           _ => LogCategory.Info,
                       };
            serverTaskLog.Write(type, licenseMessage.Message);
        }
    }

    /// <summary>
    /// Logs three independent target filters from the deployment variables. Included targets are
    /// looked up, listed by name and, unless deploying to disabled targets is allowed, checked for
    /// disabled ones. Excluded targets are looked up and listed. Target tags are logged as given,
    /// without a lookup.
    /// </summary>
    async Task LogSpecificMachines(IExecutionTaskControllerService executionTaskControllerService, ExecutionTaskControllerServiceProps props, IExecutionCancellation executionCancellation)
    {
        var deploymentVariables = props.DeploymentPlan.Manifest.Variables.ToDictionary();

        var specificTargets = deploymentVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
        if (specificTargets.Any())
        {
            var targets = await GetTargetsForReadingOnly(executionTaskControllerService, props, specificTargets, executionCancellation);

            //always log by target name as we care what name is being displayed to the user
            var deploymentTargetNames = string.Join(", ", targets.Select(m => m.Name));
            serverTaskLog.Info($"Deploying only to these specifically included deployment targets: {deploymentTargetNames}");

            if (!deploymentVariables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines))
            {
                var disabledMachines = targets.Where(m => m.IsDisabled).ToArray();
                // Chooses singular or plural wording. Example: disabled targets named "b" and "a"
                // produce one plural warning listing "a, b"; no disabled targets produce no
                // warning.
                if (disabledMachines.Length == 1)
                    serverTaskLog.Warn($"The following specifically included deployment target is disabled and will not receive the deployment: {ToCommaDelimitedNames(disabledMachines)}");
                else if (disabledMachines.Length > 1)
                    serverTaskLog.Warn($"The following specifically included deployment targets are disabled and will not receive the deployment: {ToCommaDelimitedNames(disabledMachines)}");
            }
        }

        var excludedTargets = deploymentVariables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
        if (excludedTargets.Any())
        {
            var targets = await GetTargetsForReadingOnly(executionTaskControllerService, props, excludedTargets, executionCancellation);

            //always log by target name as we care what name is being displayed to the user
            var deploymentTargetNames = string.Join(", ", targets.Select(m => m.Name));
            serverTaskLog.Info($"These deployment targets were specifically excluded from the deployment: {deploymentTargetNames}");
        }

        var targetRoles = deploymentVariables.GetStrings(SpecialVariables.Deployment.SpecificTargetTagNames);
        if (targetRoles.Any())
        {
            var roles = string.Join(", ", targetRoles);
            serverTaskLog.Info($"Deploying only to deployment targets with these tags: {roles}");
        }
    }

    /// <summary>
    /// Passes the execution's guided-failure setting and ids, with the server log, to the
    /// controller service.
    /// </summary>
    async Task ConfigureGuidance(IExecutionTaskControllerService executionTaskControllerService, IExecution execution, IExecutionCancellation executionCancellation)
    {
        await executionTaskControllerService.ConfigureGuidance(execution.UseGuidedFailure,
                                                               execution.Id.Value,
                                                               execution.ProjectId,
                                                               execution.EnvironmentId,
                                                               serverTaskLog,
                                                               executionCancellation);
    }

    /// <summary>
    /// Read-only target lookup that goes through the controller service.
    /// </summary>
    async Task<IReadOnlyCollection<ExecutionsDeploymentTarget>> GetTargetsForReadingOnly(IExecutionTaskControllerService executionTaskControllerService, ExecutionTaskControllerServiceProps props, IReadOnlyList<string> targetIds, IExecutionCancellation executionCancellation)
    {
        return await executionTaskControllerService.GetTargetsForReadingOnly(props, targetIds, executionCancellation);
    }

    /// <summary>
    /// A new resumption execution is started on every run. It is kept for later messages only if it
    /// has not finished, so a finished resumption leaves the property unchanged.
    /// </summary>
    async Task<ExecutionOutcome> ResumeAnyPausedSteps(ProcessExecutionProps processExecutionProps, IExecutionCancellation executionCancellation)
    {
        var stepResumptionExecution = ResumeCurrentStepsExecution.Create();
        var props = await GetStepResumptionProps(processExecutionProps, executionCancellation.OperationCancellationToken);

        var outcome = await stepResumptionExecution.Start(props, executionCancellation);
        if (!outcome.IsComplete)
            ResumeCurrentStepsExecution = stepResumptionExecution;

        return outcome;
    }

    /// <summary>
    /// Names are sorted with the default string comparer, which uses the current culture, so the
    /// warning text is stable regardless of target order.
    /// </summary>
    static string ToCommaDelimitedNames(IEnumerable<ExecutionsDeploymentTarget> machines)
    {
        return string.Join(", ", machines.Select(m => m.Name).OrderBy(s => s));
    }

    /// <summary>
    /// Returns the next batch of step executions, or null when paused or when the planner has no
    /// more steps. A pause requested through the task context is copied onto IsPaused here and
    /// never cleared by this method. Planner errors are returned as error results. Before building
    /// executions, current steps whose critical-target actions match no target are removed.
    /// </summary>
    public async Task<Result<List<StepExecutionBase>>> ExecuteNextSteps(
        ProcessExecutionProps processExecutionProps,
        IExecutionTaskControllerService executionTaskControllerService,
        ExecutionTaskControllerServiceProps props,
        IExecutionCancellation executionCancellation)
    {
        if(processExecutionProps.TaskContext.IsPaused())
        {
            IsPaused = true;
        }
        
        if (IsPaused)
            return Result<List<StepExecutionBase>>.CreateSuccess(result: null);

        BaseExecutionPlanner planner = await CreateDeploymentPlanner(processExecutionProps, executionCancellation.OperationCancellationToken);
        var moveNextResult = await planner.MoveNext(serverTaskLog, executionCancellation);
        if (moveNextResult.HasError)
            return Result<List<StepExecutionBase>>.CreateError(moveNextResult.Error);

        var executionHasMoreSteps = moveNextResult.Value;

        if (!executionHasMoreSteps)
            return Result<List<StepExecutionBase>>.CreateSuccess(result: null);

        await RemoveStepsThatHaveNoTargets(executionTaskControllerService, props, planner, executionCancellation);

        var stepExecutions = props.DeploymentPlan.CurrentSteps.Select<PlannedStep, StepExecutionBase>(CreateStepExecution).ToList();

        // The batch is recorded in the metrics before it is returned to start.
        ExecutionMetrics.AddParallelStepExecutions(stepExecutions);

        return Result<List<StepExecutionBase>>.CreateSuccess(stepExecutions);
    }

    /// <summary>
    /// Passes a callback to the controller service, which supplies the definition lookup and
    /// machine finder. The loop walks a snapshot array so that steps can be removed from
    /// CurrentSteps during iteration. A step is abandoned only if its first action using critical
    /// targets matches no target. Steps without such an action, including those with null Actions,
    /// are kept.
    /// </summary>
    async Task RemoveStepsThatHaveNoTargets(IExecutionTaskControllerService executionTaskControllerService, ExecutionTaskControllerServiceProps props, BaseExecutionPlanner planner, IExecutionCancellation executionCancellation)
    {
        var plan = props.DeploymentPlan;
        await executionTaskControllerService.RemoveStepsThatHaveNoTargets(props, async (definition, machineFinder, ct) =>
        {
            foreach (var plannedStep in plan.CurrentSteps.ToArray())
            {
                var criticalAction = plannedStep.Actions?.FirstOrDefault(a=>MachineSelection.UsesCriticalTargets ==definition.GetDefinition(a).GetMachineSelection(plannedStep, a));
                if (criticalAction == null)
                    continue;

                var deploymentTargetCriteria = planner.CreateDeploymentTargetCriteria(criticalAction);
                var targetsMatchingSelectionCriteriaForCurrentPlannedStep = await machineFinder.FindAll(deploymentTargetCriteria, ct.OperationCancellationToken);
                if (targetsMatchingSelectionCriteriaForCurrentPlannedStep.Any())
                    continue;

                // The step is marked abandoned in the manifest before it is removed, so the
                // manifest still records the skipped step.
                plan.Manifest.UpdateStepStatusCode(plannedStep.Name, StepStatus.Abandoned);

                LogStepIsSkippedDueToNoMachines(deploymentTargetCriteria, plannedStep.LogContext.CorrelationId);

                plan.CurrentSteps.Remove(plannedStep);
            }
        }, executionCancellation);
    }

    /// <summary>
    /// Writes under the step's own correlation id, marking that log abandoned before recording the
    /// search criteria and the skip reason.
    /// </summary>
    void LogStepIsSkippedDueToNoMachines(DeploymentTargetCriteria deploymentTargetCriteria, CorrelationId correlationId)
    {
        var taskLog = taskLogFactory.Create(correlationId);
        taskLog.Abandon();
        taskLog.Verbose("Searched for targets: ");
        taskLog.Verbose(deploymentTargetCriteria.Describe());
        taskLog.Info("Skipping this step as no matching targets were found");
    }

    /// <summary>
    /// Each finalization variant stores its completion execution before starting it, so that if
    /// Start does not complete, later messages reach it through HandleExecutionProgression. This
    /// variant marks success.
    /// </summary>
    async Task<ExecutionOutcome> DeploymentCompleted(ProcessExecutionProps processExecutionProps, IExecutionCancellation executionCancellation)
    {
        ProcessCompletionExecution = FinalizeProcessExecutionInvocationExecution.ForSuccess();
        var outcome = await ProcessCompletionExecution.Start(await GetProcessCompletionExecutionProps(processExecutionProps, executionCancellation.OperationCancellationToken), executionCancellation);
        return ProgressWithProcessCompletionExecutionOutcome(outcome);
    }

    async Task<ExecutionOutcome> FinaliseDeploymentDueToCancellation(ProcessExecutionProps processExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Same flow as the other finalizations, using the cancellation variant that raises the
        // cancelled-deployment event.
        ProcessCompletionExecution = FinalizeProcessExecutionInvocationExecution.ForCancellation();
        var outcome = await ProcessCompletionExecution.Start(await GetProcessCompletionExecutionProps(processExecutionProps, executionCancellation.OperationCancellationToken), executionCancellation);
        return ProgressWithProcessCompletionExecutionOutcome(outcome);
    }

    async Task<ExecutionOutcome> FinaliseDeploymentDueToCancellationButDoNotRaiseCancelledDeploymentEvent(ProcessExecutionProps processExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Used by the server-task-cancelled path, where the cancelled-deployment event is not
        // raised.
        ProcessCompletionExecution = FinalizeProcessExecutionInvocationExecution.ForCancellationButDoNotRaiseCancelledDeploymentEvent();
        var outcome = await ProcessCompletionExecution.Start(await GetProcessCompletionExecutionProps(processExecutionProps, executionCancellation.OperationCancellationToken), executionCancellation);
        return ProgressWithProcessCompletionExecutionOutcome(outcome);
    }

    /// <summary>
    /// Collects the outcome's messages. Once the completion has finished it drops the completion
    /// execution and settles the lifecycle flags; until then it returns the outcome unchanged.
    /// </summary>
    ExecutionOutcome ProgressWithProcessCompletionExecutionOutcome(ExecutionOutcome outcome)
    {
        AddMessagesFromOutcome(outcome);

        if (!outcome.IsComplete)
            return outcome;

        ProcessCompletionExecution = null;
        FinalizeStateAfterCompletion();

        return outcome;
    }

    async Task<ExecutionOutcome> FinaliseDeploymentDueToFailure(ProcessExecutionProps processExecutionProps, KnownExecutionError error, IExecutionCancellation executionCancellation)
    {
        // The error is carried into the completion execution, which is created for failure.
        ProcessCompletionExecution = FinalizeProcessExecutionInvocationExecution.ForFailure(error);
        var outcome = await ProcessCompletionExecution.Start(await GetProcessCompletionExecutionProps(processExecutionProps, executionCancellation.OperationCancellationToken), executionCancellation);
        return ProgressWithProcessCompletionExecutionOutcome(outcome);
    }

    /// <summary>
    /// Settles the flags after finalization. A cancelling run becomes cancelled and completed even
    /// while paused. Otherwise a paused run stays incomplete so that it can resume, and any other
    /// run becomes completed.
    /// </summary>
    public void FinalizeStateAfterCompletion()
    {
        if (IsCancelling)
        {
            IsCancelling = false;
            IsCancelled = true;
            IsCompleted = true;
        }

        if (IsPaused)
            return;

        IsCompleted = true;
    }

    /// <summary>
    /// Maps well-known step ids to dedicated execution types and any other id to a general process
    /// step. Each gets a trace parent built from the aggregate's trace and span and a new random
    /// span. Release-package-locks is built through its factory with the step's correlation id
    /// instead of a new StepExecutionId.
    /// </summary>
    StepExecutionBase CreateStepExecution(PlannedStep plannedStep)
    {
        var traceParent = new TraceParent(TraceId, SpanId);

        return plannedStep.StepId switch
               {
                   "Octopus.RetentionProcessing" => new ApplyRetentionStepExecution(new StepExecutionId(), plannedStep, traceParent, ActivitySpanId.CreateRandom()),
                   "Octopus.DiscoverTargets" => new DeploymentTargetDiscoveryStepExecution(new StepExecutionId(), plannedStep, traceParent, ActivitySpanId.CreateRandom()),
                   "Octopus.AcquirePackages" => new PackageAcquisitionExecution(new StepExecutionId(), plannedStep, traceParent, ActivitySpanId.CreateRandom()),
                   "Octopus.OfflineDropArtifacts" => new CollectOfflineDropsAsArtifactStepExecution(new StepExecutionId(), plannedStep, traceParent, ActivitySpanId.CreateRandom()),
                   "Octopus.ReleasePackageLocks" => ReleasePackageLocksStepExecution.Create(plannedStep, plannedStep.LogContext.CorrelationId, traceParent, ActivitySpanId.CreateRandom()),
                   _ => new ProcessStepExecution(new StepExecutionId(), plannedStep, traceParent, ActivitySpanId.CreateRandom()),
               };
    }

    /// <summary>
    /// Reads Plan for the modelling id, execution type and project, so Plan must be set.
    /// </summary>
    public CheckIfProcessExecutionHasTimedOutCommand CreateTimeoutCommand(Instant time)
    {
        return new CheckIfProcessExecutionHasTimedOutCommand(Id, ServerTaskId, time, ServerTaskCorrelationId, Plan.ModellingExecutionId, Plan.Execution.ExecutionType, Plan.ProjectId);
    }

    /// <summary>
    /// Private; reached through the pauser classes below, which capture it in a lambda.
    /// </summary>
    void Pause()
    {
        IsPaused = true;
    }

    public ProcessExecutionId Id { get; private set; }
    public string Name { get; private set; }
    public Instant Created { get; private set; }
    public ServerTaskId ServerTaskId { get; private set; }
    public SpaceId SpaceId { get; private set; }
    public string SpaceName { get; private set; }
    public string ProjectName { get; private set; }
    public CorrelationId ServerTaskCorrelationId { get; private set; }
    public ActivityTraceId TraceId { get; private set; }
    public ActivitySpanId SpanId { get; private set; }
    /// <summary>
    /// Holds the steps of the current batch. StartExecutingSteps replaces it, and
    /// ClearCurrentlyExecutingSteps empties it in place.
    /// </summary>
    public List<StepExecutionBase> CurrentlyExecutingStepsExecutions { get; private set; } = [];

    public bool IsCancelled { get; private set; }
    public bool IsCancelling { get; private set; }
    public bool IsCompleted { get; private set; }
    public bool IsPaused { get; private set; }
    public bool MarkedForDeletion { get; private set; }
    public IReadOnlyCollection<TenantTag> Tags { get; private set; }
    public IReadOnlyCollection<ExecutionsWorkerPool> WorkerPools { get; private set; }
    /// <summary>
    /// Merged through SetInterruptions on every path except the refactoring constructor, which
    /// stores its list directly.
    /// </summary>
    public IList<ExecutionsBaseInterruption> Interruptions { get; private set; }
    public Instant? FinalStepCompletedAt { get; private set; }
    public byte[]? DataVersion { get; private set; }
    /// <summary>
    /// Explicit outgoing messages, such as events and side effects, kept separate from the log side
    /// effects held by the appender.
    /// </summary>
    private readonly List<IMessage> messages = [];
    /// <summary>
    /// Builds a new list on each read: explicit messages first, then the appender's side effects.
    /// Later changes to either source do not alter a list already returned.
    /// </summary>
    public IReadOnlyCollection<IMessage> Messages => messages.Concat(sideEffectAppender.GetSideEffects()).ToList();

    public WorkerLeases? WorkerLeases { get; private set; }
    public ExecutionsOctoParallel? StepsOctoParallel { get; private set; }
    public ResumeCurrentStepsExecution? ResumeCurrentStepsExecution { get; private set; }

    /// <summary>
    /// Non-null only while finalization is in progress;
    /// ProgressWithProcessCompletionExecutionOutcome sets it back to null once the completion
    /// finishes.
    /// </summary>
    public FinalizeProcessExecutionInvocationExecution? ProcessCompletionExecution { get; set; }
    private ExecutionMetrics executionMetrics = new();
    /// <summary>
    /// If the backing field is ever null, the first read creates and stores a new instance, so
    /// callers never receive null.
    /// </summary>
    public ExecutionMetrics ExecutionMetrics { get => executionMetrics ??= new ExecutionMetrics(); private set => executionMetrics = value; }
    /// <summary>
    /// Assigned by every constructor; Messages and ClearMessages dereference it.
    /// </summary>
    private SideEffectAppender? sideEffectAppender;

    /// <summary>
    /// Both are assigned either by InitializeV2ServerTaskLog or by the refactoring constructor, and
    /// used by all log writing and props building above.
    /// </summary>
    private ITaskLogFactory? taskLogFactory;
    private ITaskLog? serverTaskLog;

    public ExecutionPlan? Plan { get; private set; }
    /// <summary>
    /// Backing store for the server task log state; the log factory reads it through a
    /// TaskLogStateProvider.
    /// </summary>
    public List<TaskLogState> TaskLogStates { get; private set; }
    public Instant LastModified { get; private set; }

    /// <summary>
    /// Pauses the task context before pausing the aggregate, so the pause is also visible to
    /// ExecuteNextSteps through TaskContext.IsPaused.
    /// </summary>
    public class NonResilientProcessExecutionPauser : ResilientProcessExecutionPauser
    {
        private readonly ITaskContext taskContext;

        public NonResilientProcessExecutionPauser(ProcessExecution processExecution, ITaskContext taskContext) : base(processExecution)
        {
            this.taskContext = taskContext;
        }
        public override void Pause()
        {
            taskContext.Pause();
            base.Pause();
        }
    }

    /// <summary>
    /// Captures lambdas over the aggregate, so Pause reaches the private Pause method and IsPaused
    /// always reads the aggregate's current flag.
    /// </summary>
    public class ResilientProcessExecutionPauser : IProcessExecutionPauser
    {
        private readonly Action pauseAction;
        private readonly Func<bool> isPausedFunc;

        public ResilientProcessExecutionPauser(ProcessExecution processExecution)
        {
            pauseAction = () => processExecution.Pause();
            isPausedFunc = () => processExecution.IsPaused;
        }
        
        public virtual void Pause()
        {
            pauseAction();
        }

        public bool IsPaused => isPausedFunc();
    }
}
