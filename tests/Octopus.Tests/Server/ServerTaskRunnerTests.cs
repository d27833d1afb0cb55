/*
 * Checks that ServerTaskRunner.Execute with waitForCompletion false still dispatches the task when
 * it is handed a token that is already cancelled. Every collaborator is a substitute. The store's
 * transaction call waits until its own token is cancelled. The registrations, lookup and
 * dispatcher are stubbed to succeed. Dispatch completes a TaskCompletionSource that the test waits
 * on.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.FeatureToggles;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.FeatureToggles;
using Octopus.Time;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Tests.Server;

public class ServerTaskRunnerTests
{
    [Fact]
    public async Task A_task_started_without_waiting_runs_even_when_the_callers_token_is_already_cancelled()
    {
        var store = Substitute.For<IRawRelationalStore>();
        // Task.Delay(-1) waits indefinitely, so this transaction ends only by throwing once the
        // token passed as its second argument is cancelled.
        store.BeginTransactionAsync(default!, default).ReturnsForAnyArgs(async c => { await Task.Delay(-1, c.ArgAt<CancellationToken>(1)); return null!; });
        var registrations = Substitute.For<IServerTaskRegistrations>();
        registrations.GetControllerAndArgumentsForTask(default!).ReturnsForAnyArgs((typeof(object), new object()));
        var lookup = Substitute.For<IRunningTaskLookup>();
        // TryAdd returning true lets the runner treat the task as newly registered.
        lookup.TryAdd(default!, default!).ReturnsForAnyArgs(true);
        var dispatched = new TaskCompletionSource();
        var taskRunner = Substitute.For<IRunningTaskRunner>();
        taskRunner.Dispatch(default!, default!, default).ReturnsForAnyArgs(_ => { dispatched.TrySetResult(); return Task.CompletedTask; });
        await using var runner = new ServerTaskRunner(store, Substitute.For<IBlockingThreadCoordinator>(), registrations, Substitute.For<Serilog.ILogger>(),
            Substitute.For<ITaskLogFactory>(), Substitute.For<IClock>(), lookup, taskRunner,
            new ServerTaskSystemErrorLoggingFeatureToggle(Substitute.For<IInstanceFeatureToggleSource>()), new RunningServerTaskMetricsProducer());
        var task = new ServerTask(new SpaceId("Spaces-1"), new ServerTaskId("ServerTasks-1"), "Health", "Check health", DateTimeOffset.UtcNow, new ServerTaskWeight(1));

        // The token is created already cancelled.
        await runner.Execute(task, waitForCompletion: false, new CancellationToken(true));

        // Racing against a ten-second delay turns a missing dispatch into a failed assertion
        // instead of a hung test.
        Assert.Same(dispatched.Task, await Task.WhenAny(dispatched.Task, Task.Delay(TimeSpan.FromSeconds(10))));
    }
}
