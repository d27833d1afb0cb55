/*
 * Tests the scheduled job that fails tasks left orphaned on a cluster. Job makes the faked unit of
 * work run whatever delegate it receives, against a node query of the chosen size or against the
 * task store fake. That way the job's own checks and insert really execute. The cleaner's result
 * decides whether a new clean-up task is queued, and a Pulse on "ServerTaskQueue" wakes the queue.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.ScheduledJobs.Jobs;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Tests.Server;

public class FailOrphanedTasksJobTests
{
    readonly IServerTaskCleaner cleaner = Substitute.For<IServerTaskCleaner>();
    readonly IServerTaskFactory factory = Substitute.For<IServerTaskFactory>();
    readonly IDocumentStore<ServerTask, string> tasks = Substitute.For<IDocumentStore<ServerTask, string>>();
    readonly IBlockingThreadCoordinator coordinator = Substitute.For<IBlockingThreadCoordinator>();

    FailOrphanedTasksJob Job(int nodes, CleanupResult cleanup)
    {
        var queries = Substitute.For<IOctopusQueryExecutor>();
        // Each call yields node1 up to nodeN, so the count passed in decides whether the job sees
        // more than one node.
        queries.Query<CalvaDorNode>().Returns(_ => Enumerable.Range(1, nodes).Select(i => new CalvaDorNode("node" + i, 5)).AsQueryable());
        var unitOfWork = Substitute.For<IUnitOfWorkExecutor>();
        // Instead of a canned value, the stub invokes the job's delegate with the fakes, so the
        // result is what the job itself computed.
        unitOfWork.Execute(Arg.Any<Func<IOctopusQueryExecutor, CancellationToken, Task<bool>>>(), Arg.Any<CancellationToken>(), Arg.Any<string>())
            .Returns(call => call.Arg<Func<IOctopusQueryExecutor, CancellationToken, Task<bool>>>()(queries, CancellationToken.None));
        unitOfWork.Execute(Arg.Any<Func<IDocumentStore<ServerTask, string>, CancellationToken, Task>>(), Arg.Any<CancellationToken>(), Arg.Any<string>())
            .Returns(call => call.Arg<Func<IDocumentStore<ServerTask, string>, CancellationToken, Task>>()(tasks, CancellationToken.None));
        // The cleanup result passed in decides whether the job goes on to create and queue a task.
        cleaner.PerformCleanupAndCheckCompletion("FailOrphanedTasks", Arg.Any<CancellationToken>()).Returns(cleanup);
        return new FailOrphanedTasksJob(cleaner, factory, unitOfWork, coordinator, Substitute.For<INextRunTimeCalculator>());
    }

    [Fact]
    public async Task Fail_orphaned_tasks_job_queues_the_cleaning_task_and_wakes_the_queue_on_a_cluster()
    {
        var task = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-1"), "FailOrphanedTasks", "Fail orphaned tasks", DateTimeOffset.UtcNow, new ServerTaskWeight(1));
        factory.CleanOrphanedTasks(Arg.Any<CancellationToken>()).Returns(task);

        await Job(2, CleanupResult.Clean).Trigger(CancellationToken.None);

        await tasks.Received(1).Add(task, Arg.Any<CancellationToken>());
        coordinator.Received(1).Pulse("ServerTaskQueue");
    }

    [Fact]
    public async Task Fail_orphaned_tasks_job_does_nothing_on_a_single_node_or_while_the_last_run_is_unfinished()
    {
        // A single node never reaches the cleaner. With three nodes but tasks from the last run
        // still running, no task is created and the queue is not pulsed.
        await Job(1, CleanupResult.Clean).Trigger(CancellationToken.None);
        await cleaner.DidNotReceiveWithAnyArgs().PerformCleanupAndCheckCompletion(default!, default);

        await Job(3, CleanupResult.OutstandingTasksAreStillRunning).Trigger(CancellationToken.None);

        await factory.DidNotReceiveWithAnyArgs().CleanOrphanedTasks(default);
        coordinator.DidNotReceiveWithAnyArgs().Pulse(default!);
    }
}
