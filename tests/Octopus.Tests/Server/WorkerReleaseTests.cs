/*
 * Tests how leased workers are released after a task. WorkerReleaser tries the package lock of
 * each leased worker and warns about failures. Only then does it ask the factory to release leases
 * and forget package workers. WorkerLeaserFactory discharges each package-worker lease through the
 * leaser for that lease's pool, then clears the leases. A step's releaser that got no lease
 * discharges nothing.
 */
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;

namespace Octopus.Tests.Server;

public class WorkerReleaseTests
{
    /// <summary>
    /// Builds a worker from an id alone; these tests read nothing from it but its id.
    /// </summary>
    static ExecutionsWorker Worker(string id) =>
        new(id, id, null!, false, false, null!, null, null, null!, false, id, null, null, null, null, null);

    [Fact]
    public async Task Releasing_workers_tries_every_package_lock_warns_once_with_the_failure_count_then_releases_leases_and_forgets_packages()
    {
        var factory = Substitute.For<IWorkerLeaserFactory>();
        factory.GetAllLeasedWorkers().Returns(new HashSet<ExecutionsWorker> { Worker("Workers-1"), Worker("Workers-2"), Worker("Workers-3") });
        var locks = Substitute.For<IPackageLockReleaser>();
        // Lock release fails for Workers-1 and Workers-3 and succeeds for Workers-2, so two of the
        // three attempts fail.
        locks.TryReleasePackageLock(Arg.Any<ExecutionsMachine>(), "ServerTasks-1", Arg.Any<ITaskLog>(), Arg.Any<CancellationToken>())
            .Returns(call => ((ExecutionsMachine)call[0]).Id != "Workers-1" && ((ExecutionsMachine)call[0]).Id != "Workers-3");
        var task = Substitute.For<ITaskContext>();
        task.TaskId.Returns("ServerTasks-1");
        var taskLog = Substitute.For<ITaskLog>();
        var artifacts = new AcquiredPackageMap();

        await new WorkerReleaser(factory, locks, task).Release(taskLog, artifacts, CancellationToken.None);

        await locks.Received(3).TryReleasePackageLock(Arg.Any<ExecutionsMachine>(), "ServerTasks-1", taskLog, Arg.Any<CancellationToken>());
        // The two failures are counted into one warning instead of one per worker, and a failure
        // does not stop the remaining attempts.
        taskLog.Received(1).Warn("Failed to release package lock for 2 workers");
        // Leases are released before package workers are forgotten, and both steps happen even
        // though some locks stayed held.
        Received.InOrder(() =>
        {
            factory.ReleaseAllWorkers(taskLog, Arg.Any<CancellationToken>());
            factory.ForgetPackageWorkers(artifacts);
        });
    }

    [Fact]
    public async Task Releasing_all_workers_discharges_each_lease_through_its_own_pools_leaser_then_clears_the_leases()
    {
        var leases = Substitute.For<IWorkerLeases>();
        leases.HasPackageWorkers().Returns(true);
        // The two leases are in different pools, so each must find its own leaser.
        leases.GetAllPackageWorkerLeases().Returns([
            new ExecutionsWorkerLease("Lease-1", new WorkerPoolId("WorkerPools-1"), "Workers-1"),
            new ExecutionsWorkerLease("Lease-2", new WorkerPoolId("WorkerPools-2"), "Workers-2")
        ]);
        var linux = Substitute.For<IWorkerLeaser>();
        var windows = Substitute.For<IWorkerLeaser>();
        var service = Substitute.For<IWorkerLeaserService>();
        service.GetLeaserForResolvedPool(new WorkerPoolId("WorkerPools-1"), Arg.Any<CancellationToken>()).Returns(linux);
        service.GetLeaserForResolvedPool(new WorkerPoolId("WorkerPools-2"), Arg.Any<CancellationToken>()).Returns(windows);
        var task = Substitute.For<ITaskContext>();
        var factory = new WorkerLeaserFactory(task, leases, service, Substitute.For<IWorkerPoolsProvider>(), Substitute.For<IWouldLeaseBuiltInWorker>(), Substitute.For<Serilog.ILogger>());
        var taskLog = Substitute.For<ITaskLog>();

        await factory.ReleaseAllWorkers(taskLog, CancellationToken.None);

        await linux.Received(1).Discharge("Lease-1", "Workers-1", taskLog, Arg.Any<CancellationToken>());
        await windows.Received(1).Discharge("Lease-2", "Workers-2", taskLog, Arg.Any<CancellationToken>());
        // The leaser resolved for WorkerPools-1 must not be handed the lease from WorkerPools-2.
        await linux.DidNotReceive().Discharge("Lease-2", Arg.Any<string>(), Arg.Any<ITaskLog>(), Arg.Any<CancellationToken>());
        leases.Received(1).Clear();
    }

    [Fact]
    public async Task A_step_that_falls_back_to_the_built_in_worker_took_no_lease_so_disposing_its_releaser_discharges_nothing()
    {
        var factory = Substitute.For<IWorkerLeaserFactory>();
        var leaser = Substitute.For<IWorkerLeaser>();
        // A null lease with a null worker is how the leaser reports that nothing was leased, which
        // is the built-in worker fallback.
        leaser.TryLeaseWorker("ServerTasks-1", Arg.Any<ILog>(), Arg.Any<CancellationToken>()).Returns(((WorkerTaskLease)null!, (Octopus.Core.Model.Machines.Workers.Worker)null!));
        factory.GetLeaserForPool(Arg.Any<WorkerPoolId>(), Arg.Any<ExecutionsDeploymentTarget>(), Arg.Any<CancellationToken>()).Returns(leaser);

        var releaser = await ReleaseWorkersILeased.NewWorkerReleaser(factory, Substitute.For<IEndpointService>(), "ServerTasks-1", null!).Lease(Substitute.For<ITaskLog>(), CancellationToken.None);
        await releaser.DisposeAsync();

        // No Discharge call with any arguments at all is expected, since there is no lease id to
        // discharge.
        await leaser.DidNotReceiveWithAnyArgs().Discharge(default!, default!, default!, default);
    }

    [Fact]
    public async Task Releasing_all_workers_does_nothing_when_no_package_worker_was_leased()
    {
        // HasPackageWorkers is left unconfigured, so the substitute returns false and the factory
        // must stop before reading leases or resolving any leaser.
        var leases = Substitute.For<IWorkerLeases>();
        var service = Substitute.For<IWorkerLeaserService>();
        var factory = new WorkerLeaserFactory(Substitute.For<ITaskContext>(), leases, service, Substitute.For<IWorkerPoolsProvider>(), Substitute.For<IWouldLeaseBuiltInWorker>(), Substitute.For<Serilog.ILogger>());

        await factory.ReleaseAllWorkers(Substitute.For<ITaskLog>(), CancellationToken.None);

        leases.DidNotReceive().GetAllPackageWorkerLeases();
        leases.DidNotReceive().Clear();
        await service.DidNotReceiveWithAnyArgs().GetLeaserForResolvedPool(default!, default);
    }
}
