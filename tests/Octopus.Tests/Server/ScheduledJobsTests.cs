/*
 * Tests the scheduled jobs that queue or clean up server tasks: signing key rotation, system
 * integrity checks, deleted space cleanup, private space deletion, queue duration estimates, event
 * retention outpacing, bulk deployment cleanup and pending interruption checks. The shared
 * substitutes for the clock, task cleaner, task factory, task store and thread coordinator are
 * fresh for each test, since xUnit builds a new instance per test. Unit of work and space context
 * substitutes run the callback they receive against these shared substitutes, so each job's own
 * logic executes. The tests then check what was added, removed or pulsed.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.TaskQueue;
using CalvaDor.Sagas;
using CalvaDor.ScheduledJobs.Jobs;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Configuration;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model.Projects.BulkDeployment;
using Octopus.Core.Model.Projects.DebugMode;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus.DeletedSpacesCleanup;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.FeatureToggles;
using Octopus.Time;

namespace Octopus.Tests.Server;

public class ScheduledJobsTests
{
    /// <summary>
    /// A fixed instant that the clock substitute returns for both UTC and local time.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    readonly IClock clock = Substitute.For<IClock>();
    readonly IServerTaskCleaner cleaner = Substitute.For<IServerTaskCleaner>();
    readonly IServerTaskFactory factory = Substitute.For<IServerTaskFactory>();
    readonly IDocumentStore<ServerTask, string> tasks = Substitute.For<IDocumentStore<ServerTask, string>>();
    readonly IBlockingThreadCoordinator coordinator = Substitute.For<IBlockingThreadCoordinator>();

    public ScheduledJobsTests()
    {
        // Local and UTC time return the same instant, so next run times and ages do not depend on
        // the time zone.
        clock.GetUtcTime().Returns(Now);
        clock.GetLocalTime().Returns(Now);
        // WithoutAuditing hands back the same store, so tasks added through it are recorded on
        // tasks.
        tasks.WithoutAuditing(Arg.Any<string?>()).Returns(tasks);
    }

    /// <summary>
    /// Builds a deploy task already moved into the queued state, with its queue time and estimated
    /// duration in seconds.
    /// </summary>
    static ServerTask Task(string id, DateTimeOffset queueTime, int estimatedSeconds)
    {
        var task = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId(id), "Deploy", "Deploy", queueTime, new ServerTaskWeight(1)) { EstimatedDurationSeconds = estimatedSeconds };
        task.Queue();
        return task;
    }

    [Fact]
    public async Task Rotate_signing_keys_job_leaves_the_decision_to_the_rotator()
    {
        var rotator = Substitute.For<ISigningKeyRotator>();

        await new RotateSigningKeysJob(Substitute.For<INextRunTimeCalculator>(), rotator).Trigger(CancellationToken.None);

        // The job calls RotateIfRequired exactly once and makes no decision of its own on whether
        // keys are due.
        await rotator.Received(1).RotateIfRequired(Arg.Any<CancellationToken>());
    }

    /// <summary>
    /// Builds the integrity job with the given cleanup result, so each test chooses whether an
    /// earlier check is still outstanding.
    /// </summary>
    QueueSystemIntegrityCheckTaskJob IntegrityJob(CleanupResult cleanup)
    {
        var unitOfWork = Substitute.For<IUnitOfWorkExecutor>();
        // The unit of work runs the job's callback straight away against the shared task store and
        // returns its result.
        unitOfWork.Execute(Arg.Any<Func<IDocumentStore<ServerTask, string>, CancellationToken, Task<bool>>>(), Arg.Any<CancellationToken>(), Arg.Any<string>())
            .Returns(call => call.Arg<Func<IDocumentStore<ServerTask, string>, CancellationToken, Task<bool>>>()(tasks, CancellationToken.None));
        // The cleanup result for the SystemIntegrityCheck task name decides whether the job may
        // queue a new check.
        cleaner.PerformCleanupAndCheckCompletion("SystemIntegrityCheck", Arg.Any<CancellationToken>()).Returns(cleanup);
        return new QueueSystemIntegrityCheckTaskJob(Substitute.For<INextRunTimeCalculator>(), cleaner, coordinator, factory, unitOfWork);
    }

    [Fact]
    public async Task System_integrity_job_queues_one_check_and_wakes_the_queue()
    {
        var task = Task("ServerTasks-1", Now, 0);
        factory.CheckSystemIntegrity(Arg.Any<CancellationToken>()).Returns(task);

        await IntegrityJob(CleanupResult.Clean).Trigger(CancellationToken.None);

        // One Add of the factory's task, then one Pulse on ServerTaskQueue so the queue picks the
        // task up without waiting.
        await tasks.Received(1).Add(task, Arg.Any<CancellationToken>());
        coordinator.Received(1).Pulse("ServerTaskQueue");
    }

    [Fact]
    public async Task System_integrity_job_queues_nothing_while_a_check_is_still_active()
    {
        // While earlier checks are still running, the job stops before creating a task, so neither
        // the factory nor the coordinator is called.
        await IntegrityJob(CleanupResult.OutstandingTasksAreStillRunning).Trigger(CancellationToken.None);

        await factory.DidNotReceiveWithAnyArgs().CheckSystemIntegrity(default);
        coordinator.DidNotReceiveWithAnyArgs().Pulse(default!);
    }

    readonly ICoreServiceBus bus = Substitute.For<ICoreServiceBus>();

    /// <summary>
    /// Builds the delete space job. The cleanup result defaults to Clean.
    /// </summary>
    QueueDeleteSpaceTasksJob DeleteSpaceJob(bool sagaToggle, int deletedSpaces, CleanupResult cleanup = CleanupResult.Clean)
    {
        var queries = Substitute.For<IReadQueryExecutor>();
        // Each call to Query builds deletedSpaces fresh DeletedSpace rows from throwaway spaces.
        queries.Query<DeletedSpace>().Returns(_ => Enumerable.Range(0, deletedSpaces).Select(i => DeletedSpace.CreateFromSpace(new Space(new SpaceId("Spaces-" + i), "Gone " + i, new SpaceSlug("gone-" + i), false))).AsQueryable());
        var toggles = Substitute.For<IInstanceFeatureToggleSource>();
        // Every instance toggle, including the delete spaces saga toggle, returns sagaToggle.
        toggles.GetValue(Arg.Any<string>()).Returns(sagaToggle);
        cleaner.PerformCleanupAndCheckCompletion("DeleteSpaces", Arg.Any<CancellationToken>()).Returns(cleanup);
        return new QueueDeleteSpaceTasksJob(queries, tasks, cleaner, coordinator, factory, clock, new DeleteSpacesSagaFeatureToggle(toggles), bus);
    }

    [Fact]
    public async Task Delete_space_job_queues_a_delete_task_for_deleted_spaces_and_wakes_the_queue()
    {
        var task = Task("ServerTasks-2", Now, 0);
        factory.CreateDeleteSpaceTask(Arg.Any<CancellationToken>()).Returns(task);

        // Two deleted spaces still produce a single delete task, announced with one pulse. Nothing
        // is sent on the bus.
        await DeleteSpaceJob(sagaToggle: false, deletedSpaces: 2).Trigger(CancellationToken.None);

        // The task must be added through the unaudited view of the store.
        tasks.Received().WithoutAuditing(Arg.Any<string?>());
        await tasks.Received(1).Add(task, Arg.Any<CancellationToken>());
        coordinator.Received(1).Pulse("ServerTaskQueue");
        await bus.DidNotReceiveWithAnyArgs().Send(default!, default);
    }

    [Fact]
    public async Task Delete_space_job_with_the_saga_toggle_sends_the_cleanup_command_instead_of_a_task()
    {
        // With the saga toggle on, the job sends one StartDeletedSpaceCleanupCommand and neither
        // creates a task nor pulses the queue.
        await DeleteSpaceJob(sagaToggle: true, deletedSpaces: 1).Trigger(CancellationToken.None);

        await bus.Received(1).Send(Arg.Any<StartDeletedSpaceCleanupCommand>(), Arg.Any<CancellationToken>());
        await factory.DidNotReceiveWithAnyArgs().CreateDeleteSpaceTask(default);
        coordinator.DidNotReceiveWithAnyArgs().Pulse(default!);
    }

    [Fact]
    public async Task Delete_space_job_does_nothing_without_deleted_spaces_or_while_a_delete_task_runs()
    {
        // No deleted spaces means no work. Three deleted spaces with a delete task still running
        // also mean no work, even with the saga toggle on.
        await DeleteSpaceJob(sagaToggle: false, deletedSpaces: 0).Trigger(CancellationToken.None);
        await DeleteSpaceJob(sagaToggle: true, deletedSpaces: 3, CleanupResult.OutstandingTasksAreStillRunning).Trigger(CancellationToken.None);

        await factory.DidNotReceiveWithAnyArgs().CreateDeleteSpaceTask(default);
        await bus.DidNotReceiveWithAnyArgs().Send(default!, default);
    }

    [Fact]
    public async Task Delete_private_spaces_job_without_a_private_space_deletes_nothing_and_slows_down()
    {
        var deleter = Substitute.For<ISpaceDeleter>();
        var spaces = Substitute.For<IDocumentStore<Space, string>>();
        // The only space in the store is Default, and the job must find nothing to delete.
        spaces.Query().Returns(new[] { new Space(new SpaceId("Spaces-1"), "Default", new SpaceSlug("default"), true) }.AsQueryable());
        var unitOfWork = Substitute.For<IUnitOfWorkExecutor>();
        // The unit of work runs the callback with the substitute deleter and space store, so any
        // delete or update would be recorded.
        unitOfWork.Execute(Arg.Any<Func<ISpaceDeleter, IDocumentStore<Space, string>, CancellationToken, Task>>(), Arg.Any<CancellationToken>(), Arg.Any<string>())
            .Returns(call => call.Arg<Func<ISpaceDeleter, IDocumentStore<Space, string>, CancellationToken, Task>>()(deleter, spaces, CancellationToken.None));
        var job = new DeletePrivateSpacesJob(unitOfWork, clock);
        // Before any run, the next run is one minute after the clock's time.
        Assert.Equal(Now.AddMinutes(1), job.GetNextRunTime());

        await job.Trigger(CancellationToken.None);

        await deleter.DidNotReceiveWithAnyArgs().ForceDelete(default!, default);
        await spaces.DidNotReceiveWithAnyArgs().Update(default!, default);
        // After a run that finds nothing, the next run moves to Now plus uint.MaxValue - 1
        // milliseconds, about 49.7 days.
        Assert.Equal(Now.AddMilliseconds(uint.MaxValue - 1), job.GetNextRunTime());
    }

    [Fact]
    public async Task Remaining_queue_duration_job_counts_what_is_left_of_executing_tasks_and_saves_only_changed_queued_tasks()
    {
        // Queued five minutes ago with a 100 second estimate, then started 40 seconds ago.
        var executing = Task("ServerTasks-1", Now.AddMinutes(-5), 100);
        executing.StartExecuting("1.0.0", Now.AddSeconds(-40), ExecutionPipeline.V1);
        var unchanged = Task("ServerTasks-2", Now.AddMinutes(-4), 30);
        // Already holding 60, which the job computes again, so this task must not be saved.
        unchanged.EstimatedRemainingQueueDurationSeconds = 60;
        var changed = Task("ServerTasks-3", Now.AddMinutes(-3), 30);
        // The job reads tasks through the executor from GetQueryExecutorAsync, not through the
        // store's own Query.
        var queries = Substitute.For<IOctopusQueryExecutor>();
        queries.Query<ServerTask>().Returns(_ => new[] { executing, unchanged, changed }.AsQueryable());
        tasks.GetQueryExecutorAsync(Arg.Any<CancellationToken>()).Returns(queries);
        var cluster = Substitute.For<IOctopusClusterService>();
        // One active execution-capable node, giving a single task slot.
        cluster.GetAllActiveExecutionCapableNodes(Arg.Any<CancellationToken>()).Returns(new List<CalvaDorNode> { new("node1", 1) });

        // The remaining duration job uses the real calculator, so its numbers come from the same
        // logic tested below.
        await new CalculateRemainingQueueDurationJob(clock, tasks, cluster, new RemainingQueueDurationCalculator(clock)).Trigger(CancellationToken.None);

        // One slot: the executing task holds it 60s more (100 - 40), the next queued task 30s after that.
        Assert.Equal(60, unchanged.EstimatedRemainingQueueDurationSeconds);
        Assert.Equal(90, changed.EstimatedRemainingQueueDurationSeconds);
        // Only the task whose estimate changed is saved. The unchanged task and the executing task
        // are left alone.
        await tasks.Received(1).Update(changed, Arg.Any<CancellationToken>());
        await tasks.DidNotReceive().Update(unchanged, Arg.Any<CancellationToken>());
        await tasks.DidNotReceive().Update(executing, Arg.Any<CancellationToken>());
    }

    /// <summary>
    /// Wraps an id, an estimated duration in seconds and a queue time into the calculator's input
    /// record.
    /// </summary>
    static RemainingQueueDurationCalculator.QueuedServerTask Queued(string id, int seconds, DateTimeOffset queueTime)
        => new(new ServerTaskId(id), seconds, queueTime);

    [Fact]
    public void Queue_duration_fills_the_slot_that_frees_first_borrows_the_average_for_unknown_durations_and_waits_for_future_queue_times()
    {
        // Two slots; C has no duration and borrows the average of the known ones, (120+60+30+10+10)/5 = 46.
        var a = Queued("A", 120, Now.AddMinutes(-3));
        var b = Queued("B", 60, Now.AddMinutes(-2));
        // C has a duration of 0, which the calculator treats as unknown.
        var unknown = Queued("C", 0, Now.AddMinutes(-1));
        var d = Queued("D", 30, Now);
        // F and E are queued 900 and 500 seconds in the future.
        var late = Queued("F", 10, Now.AddSeconds(900));
        var soon = Queued("E", 10, Now.AddSeconds(500));

        new RemainingQueueDurationCalculator(clock).Calculate(2, new[] { a, b, unknown, d, late, soon });

        // A and B take both slots at once. B frees at 60, so C starts then and runs its borrowed
        // 46 seconds to 106. A frees at 120, and C is done at 106, so D waits 106.
        Assert.Equal(new[] { 0, 0, 60, 106 }, new[] { a, b, unknown, d }.Select(t => t.RemainingQueueTimeInSeconds));
        // Tasks queued in the future wait until their own queue time, 500 and 900 seconds, because
        // a slot is free by then.
        Assert.Equal(500, soon.RemainingQueueTimeInSeconds);
        Assert.Equal(900, late.RemainingQueueTimeInSeconds);
    }

    [Fact]
    public void Queue_duration_with_no_task_slots_leaves_every_estimate_as_it_was()
    {
        var task = Queued("A", 60, Now);
        task.RemainingQueueTimeInSeconds = 42;

        // With zero slots the calculator changes nothing, so the earlier estimate of 42 remains.
        new RemainingQueueDurationCalculator(clock).Calculate(0, new[] { task });

        Assert.Equal(42, task.RemainingQueueTimeInSeconds);
    }

    readonly Serilog.ILogger logger = Substitute.For<Serilog.ILogger>();

    async Task CheckRetentionOutpacing(int eventsInWindow)
    {
        var store = Substitute.For<IEventRetentionConfigurationStore>();
        store.ExportBatchSize.Returns(1);
        store.BetweenExportBatchDelay.Returns(TimeSpan.FromHours(12));
        store.OutpacingAlertLookBackWindow.Returns(TimeSpan.FromDays(1));
        var start = Now.AddDays(-10);
        // Creates eventsInWindow events a minute apart starting ten days ago, then 1000 events two
        // days later, outside the one-day window that begins at the first event.
        var events = Enumerable.Range(0, eventsInWindow).Select(i => new Event(new SpaceId("Spaces-1"), "Events-" + i) { Occurred = start.AddMinutes(i) })
            .Concat(Enumerable.Range(0, 1000).Select(i => new Event(new SpaceId("Spaces-1"), "Later-" + i) { Occurred = start.AddDays(2) }))
            .ToList();
        var eventStore = Substitute.For<IReadOnlyDocumentStore<Event, string>>();
        eventStore.Query().Returns(_ => events.AsQueryable());

        await new CheckForEventRetentionOutpacingJob(clock, logger, eventStore, store).Trigger(CancellationToken.None);
    }

    [Fact]
    public async Task Event_retention_outpacing_warns_with_a_batch_size_rounded_up_to_the_hundred_from_the_first_days_growth()
    {
        // Two batches of one event a day can archive 2 events; 300 a day need 150 a batch, so 200 is advised.
        await CheckRetentionOutpacing(300);

        // Argument 2 is the day's growth of 300, argument 3 the archiving capacity of 2, and
        // argument 4 the advised batch size of 200. The 1000 later events are not counted.
        logger.Received(1).Warning(Arg.Any<string>(), Arg.Is<object?[]>(values => (int)values[2]! == 300 && (int)values[3]! == 2 && (int)values[4]! == 200));
    }

    [Fact]
    public async Task Event_retention_within_the_archiving_rate_only_informs()
    {
        // Two events in the window exactly match the capacity of two a day, which is not
        // outpacing.
        await CheckRetentionOutpacing(2);

        logger.DidNotReceiveWithAnyArgs().Warning(default(string)!, default(object?[])!);
        // Only one information message is logged, carrying the growth of 2 as its third argument.
        logger.Received(1).Information(Arg.Any<string>(), Arg.Is<object?[]>(values => (int)values[2]! == 2));
    }

    /// <summary>
    /// A bulk deployment document pointing at taskId, with no requested deployments.
    /// </summary>
    static BulkDeployment Bulk(string id, string taskId)
        => new(new BulkDeploymentId(id), new List<BulkRequestedDeployment>(), new ServerTaskId(taskId), new UserId("Users-1"), new ReleaseId("Releases-1"),
            new ProjectId("Projects-1"), new SpaceId("Spaces-1"), new Dictionary<string, string>(), Array.Empty<string>(), false, false, false, DebugMode.None, null, null);

    [Fact]
    public async Task Bulk_deployment_cleanup_removes_finished_bulk_tasks_older_than_ninety_days_and_only_the_documents_pointing_back()
    {
        // Creates a finished task of the given state dated daysAgo days before now.
        ServerTask Historical(string id, string name, ServerTaskState state, int daysAgo)
            => ServerTask.CreateHistorical(state, new SpaceId("Spaces-1"), new ServerTaskId(id), name, name, Now.AddDays(-daysAgo), false);
        var old = Historical("ServerTasks-1", "BulkDeployment", ServerTaskState.Success, 91);
        var retried = Historical("ServerTasks-2", "BulkDeployment", ServerTaskState.Failed, 120);
        var recent = Historical("ServerTasks-3", "BulkDeployment", ServerTaskState.Success, 89);
        var queued = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-4"), "BulkDeployment", "Bulk", Now.AddDays(-200), new ServerTaskWeight(1));
        queued.Queue();
        // Among the candidates, old and retried are finished bulk tasks past ninety days, and
        // recent is one day short. Queued is old but unfinished, and other is not a bulk
        // deployment.
        var other = Historical("ServerTasks-5", "Deploy", ServerTaskState.Success, 200);
        tasks.Query().Returns(_ => new[] { old, retried, recent, queued, other }.AsQueryable());
        // The registrations substitute yields BulkDeploymentTaskArguments naming a document only
        // for old and retried.
        var registrations = Substitute.For<IServerTaskRegistrations>();
        registrations.GetControllerAndArgumentsForTask(old).Returns((typeof(object), new BulkDeploymentTaskArguments("BulkDeployments-1")));
        registrations.GetControllerAndArgumentsForTask(retried).Returns((typeof(object), new BulkDeploymentTaskArguments("BulkDeployments-2")));
        var bulkDeployments = Substitute.For<IDocumentStore<BulkDeployment, BulkDeploymentId>>();
        var oldBulk = Bulk("BulkDeployments-1", "ServerTasks-1");
        // This document points at ServerTasks-9, not at the retried task, so it belongs to another
        // task and must survive.
        var retriedBulk = Bulk("BulkDeployments-2", "ServerTasks-9");
        bulkDeployments.GetAsync(Arg.Is<BulkDeploymentId>(id => id.Value == "BulkDeployments-1"), Arg.Any<CancellationToken>()).Returns(oldBulk);
        bulkDeployments.GetAsync(Arg.Is<BulkDeploymentId>(id => id.Value == "BulkDeployments-2"), Arg.Any<CancellationToken>()).Returns(retriedBulk);

        await new CleanupBulkDeploymentTasks(clock, registrations, bulkDeployments, tasks).Trigger(CancellationToken.None);

        await bulkDeployments.Received(1).Remove(oldBulk, Arg.Any<CancellationToken>(), true);
        await bulkDeployments.DidNotReceive().Remove(retriedBulk, Arg.Any<CancellationToken>(), Arg.Any<bool>());
        await tasks.Received(1).Remove(old, Arg.Any<CancellationToken>(), true);
        await tasks.Received(1).Remove(retried, Arg.Any<CancellationToken>(), true);
        // Exactly two task removals in all; recent, queued and other stay.
        await tasks.ReceivedWithAnyArgs(2).Remove(default!, default, default);
    }

    [Fact]
    public async Task Bulk_deployment_cleanup_still_removes_an_old_bulk_task_whose_document_is_already_gone()
    {
        var old = ServerTask.CreateHistorical(ServerTaskState.Success, new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-1"), "BulkDeployment", "BulkDeployment", Now.AddDays(-91), false);
        tasks.Query().Returns(_ => new[] { old }.AsQueryable());
        var registrations = Substitute.For<IServerTaskRegistrations>();
        registrations.GetControllerAndArgumentsForTask(old).Returns((typeof(object), new BulkDeploymentTaskArguments("BulkDeployments-1")));
        var bulkDeployments = Substitute.For<IDocumentStore<BulkDeployment, BulkDeploymentId>>();
        // Any document lookup throws EntityNotFoundException.
        bulkDeployments.GetAsync(default!, default).ReturnsForAnyArgs<BulkDeployment>(_ => throw new Octopus.Core.Model.Exceptions.EntityNotFoundException());

        await new CleanupBulkDeploymentTasks(clock, registrations, bulkDeployments, tasks).Trigger(CancellationToken.None);

        // A missing document does not stop the removal of the old task itself.
        await tasks.Received(1).Remove(old, Arg.Any<CancellationToken>(), true);
    }

    [Fact]
    public async Task Argo_cd_sync_interruption_stays_pending_while_its_application_source_has_no_git_state_yet()
    {
        // A pending ArgoCD sync interruption whose sync record lists one application source
        // commit.
        var interruption = new Interruption(new SpaceId("Spaces-1"), "Interruptions-1", "Verify", Octopus.Core.Resources.InterruptionType.ArgoCDApplicationSync, "Correlation-1", "ServerTasks-1", false);
        var interruptions = Substitute.For<IDocumentStore<Interruption, string>>();
        interruptions.Query().Returns(_ => new[] { interruption }.AsQueryable());
        var syncs = Substitute.For<IDocumentStore<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId>>();
        syncs.Query().Returns(_ => new[] { new InterruptionArgoCDApplicationSync(new SpaceId("Spaces-1"), new InterruptionArgoCDApplicationSyncId(Guid.NewGuid()), "Interruptions-1", null,
            [new ApplicationSourceCommitSha("ArgoCDGateways-1", "ArgoCDApplications-1", 0, "abc123")]) }.AsQueryable());
        var applications = Substitute.For<IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId>>();
        // No application and no source git state exist yet, so there is nothing to compare the
        // commit against.
        applications.Query().Returns(_ => Array.Empty<ArgoCDApplication>().AsQueryable());
        var gitStates = Substitute.For<IReadOnlyDocumentStore<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId>>();
        gitStates.Query().Returns(_ => Array.Empty<ArgoCDApplicationSourceGitState>().AsQueryable());
        var toggles = Substitute.For<IOctopusFeatureToggleSource>();
        // Every toggle is on, including the application health verification toggle.
        toggles.IsEnabled(default!, default, default).ReturnsForAnyArgs(true);

        await new ProcessPendingArgoCDApplicationSyncInterruptionsJob(interruptions, syncs, applications, gitStates, clock, new VerifyArgoCDApplicationHealthFeatureToggle(toggles),
            Substitute.For<IArgoCDApplicationHealthySyncConfiguration>(), Substitute.For<Serilog.ILogger>()).Trigger(CancellationToken.None);

        // The interruption is left pending rather than resolved or failed.
        Assert.Equal(InterruptionStatus.Pending, interruption.Status);
    }

    [Fact]
    public async Task Pull_request_check_job_still_queues_a_check_for_a_later_space_when_an_earlier_space_has_one_running()
    {
        var interruptions = Substitute.For<IReadOnlyDocumentStore<Interruption, string>>();
        // One pull request interruption in each of Spaces-1 and Spaces-2.
        interruptions.Query().Returns(_ => new[] { 1, 2 }.Select(i => new Interruption(new SpaceId("Spaces-" + i), "Interruptions-" + i, "Pull request", Octopus.Core.Resources.InterruptionType.PullRequestCompletion, "Correlation-" + i, "ServerTasks-" + i, false)).AsQueryable());
        var spaces = Substitute.For<IReadOnlyDocumentStore<Space, string>>();
        // WithFullTableCache returns the same space store, so cached reads see the two spaces.
        spaces.WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<Space, bool>?>()).Returns(spaces);
        spaces.Query().Returns(_ => new[] { 1, 2 }.Select(i => new Space(new SpaceId("Spaces-" + i), "Space " + i, new SpaceSlug("space-" + i), i == 1)).AsQueryable());
        // A check task for Spaces-1 already sits in the queue, which blocks only that space.
        var running = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-9"), "CheckPendingPullRequestCompletionInterruptions", "Check", Now, new ServerTaskWeight(1));
        running.Queue();
        // The task store query returns only that queued check.
        tasks.Query().Returns(_ => new[] { running }.AsQueryable());
        var toggles = Substitute.For<IOctopusFeatureToggleSource>();
        toggles.IsEnabled(default!, default, default).ReturnsForAnyArgs(true);

        await new ProcessPendingPullRequestCompletionInterruptionsJob(interruptions, spaces, factory, tasks, cleaner, coordinator, clock, Substitute.For<Serilog.ILogger>(),
            new WaitForArgoCDPullRequestsFeatureToggle(toggles)).Trigger(CancellationToken.None);

        // Spaces-2 still gets its check, and it is the only one created, followed by a single
        // pulse.
        await factory.Received(1).CheckPendingPullRequestCompletionInterruptions(Arg.Is<SpaceId>(id => id.Value == "Spaces-2"), Arg.Any<IEnumerable<InterruptionId>>(), Arg.Any<CancellationToken>());
        await factory.ReceivedWithAnyArgs(1).CheckPendingPullRequestCompletionInterruptions(default!, default!, default);
        coordinator.Received(1).Pulse("ServerTaskQueue");
    }

    [Fact]
    public async Task Retention_job_queues_a_task_for_each_running_space_whose_last_retention_is_finished()
    {
        Space NewSpace(int i) => new(new SpaceId("Spaces-" + i), "Space " + i, new SpaceSlug("space-" + i), i == 1);
        var (clean, stopped, busy) = (NewSpace(1), NewSpace(2), NewSpace(3));
        // Spaces-2 has its task queue stopped and must be skipped.
        stopped.StopTaskQueue();
        var spaces = Substitute.For<IReadOnlyDocumentStore<Space, string>>();
        spaces.WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<Space, bool>?>()).Returns(spaces);
        spaces.Query().Returns(_ => new[] { clean, stopped, busy }.AsQueryable());
        var unitOfWork = Substitute.For<IUnitOfWorkExecutor>();
        unitOfWork.Execute(Arg.Any<Func<IDocumentStore<ServerTask, string>, IReadOnlyDocumentStore<Space, string>, CancellationToken, Task<bool>>>(), Arg.Any<CancellationToken>(), Arg.Any<string>())
            .Returns(call => call.Arg<Func<IDocumentStore<ServerTask, string>, IReadOnlyDocumentStore<Space, string>, CancellationToken, Task<bool>>>()(tasks, spaces, CancellationToken.None));
        // Successive cleanup calls answer Clean, then OutstandingTasksAreStillRunning, so Spaces-1
        // is clean and Spaces-3 is busy.
        cleaner.PerformCleanupAndCheckCompletion("Retention", Arg.Any<CancellationToken>()).Returns(CleanupResult.Clean, CleanupResult.OutstandingTasksAreStillRunning);
        var switcher = Substitute.For<ISpaceContextSwitcher>();
        // The switcher runs each per-space callback directly against the shared cleaner.
        switcher.PerformInSpaceContext(Arg.Any<SpacePartitionsDefinition>(), Arg.Any<Func<IServerTaskCleaner, CancellationToken, Task<CleanupResult>>>(), Arg.Any<CancellationToken>())
            .Returns(call => call.Arg<Func<IServerTaskCleaner, CancellationToken, Task<CleanupResult>>>()(cleaner, CancellationToken.None));
        var task = Task("ServerTasks-7", Now, 0);
        // The factory hands out its task through a ValueTask, so the stub wraps it in one.
        factory.ApplyRetentionPolicies(Arg.Any<SpaceId>(), Arg.Any<CancellationToken>()).Returns(new ValueTask<ServerTask>(task));

        await new QueueApplyRetentionPolicyTasksJob(coordinator, switcher, Substitute.For<Serilog.ILogger>(), Substitute.For<INextRunTimeCalculator>(), factory, unitOfWork,
            Substitute.For<IRetentionPoliciesConfigurationStore>()).Trigger(CancellationToken.None);

        // Only Spaces-1 gets a retention task. Two cleanup checks mean the stopped space was
        // skipped before its check.
        await factory.Received(1).ApplyRetentionPolicies(Arg.Is<SpaceId>(id => id.Value == "Spaces-1"), Arg.Any<CancellationToken>());
        // The one task is added and announced with a single pulse.
        await tasks.Received(1).Add(task, Arg.Any<CancellationToken>());
        await cleaner.Received(2).PerformCleanupAndCheckCompletion("Retention", Arg.Any<CancellationToken>());
        coordinator.Received(1).Pulse("ServerTaskQueue");
    }
}
