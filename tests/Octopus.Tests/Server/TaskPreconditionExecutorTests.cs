/*
 * Checks that when a task precondition throws OperationCanceledException because the shutdown
 * token was cancelled, the executor's Execute passes the cancellation on instead of recording a
 * failed task.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.TaskQueue;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Tasks;

namespace Octopus.Tests.Server;

public class TaskPreconditionExecutorTests
{
    [Fact]
    public async Task A_precondition_check_cancelled_by_shutdown_cancels_the_run_instead_of_failing_the_task()
    {
        using var shutdown = new CancellationTokenSource();
        var precondition = Substitute.For<ITaskPrecondition>();
        // The substitute cancels the shared token itself before throwing, so both the exception
        // and the token say that shutdown caused it.
        precondition.Check(Arg.Any<ServerTask>(), shutdown.Token).Returns<Task<TaskPreconditionCheckResult>>(_ =>
        {
            shutdown.Cancel();
            throw new OperationCanceledException(shutdown.Token);
        });
        var task = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-1"), "Deploy", "Deploy", DateTimeOffset.UtcNow, new ServerTaskWeight(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new TaskPreconditionExecutor([precondition], Substitute.For<Serilog.ILogger>()).Execute(task, shutdown.Token));
    }
}
