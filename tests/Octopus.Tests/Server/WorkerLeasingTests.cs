/*
 * Tests how a worker leaser factory picks a leaser when no worker pool is named: it must fall back
 * to the pool marked default among those the pools provider returns. Factory builds the factory
 * around a task with a fixed id and a provider that returns the given pools.
 */
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Tasks;

namespace Octopus.Tests.Server;

public class WorkerLeasingTests
{
    static readonly SpaceId Space = new("Spaces-1");

    static WorkerLeaserFactory Factory(IWorkerLeaserService service, params WorkerPool[] pools)
    {
        var task = Substitute.For<ITaskContext>();
        task.TaskId.Returns("ServerTasks-1");
        var provider = Substitute.For<IWorkerPoolsProvider>();
        provider.GetAllWorkerPools(Arg.Any<CancellationToken>()).Returns(_ => pools.ToList());
        return new WorkerLeaserFactory(task, Substitute.For<IWorkerLeases>(), service, provider, Substitute.For<IWouldLeaseBuiltInWorker>(), Substitute.For<Serilog.ILogger>());
    }

    [Fact]
    public async Task Worker_leasing_without_a_pool_asks_the_default_pools_leaser_whether_it_would_use_the_built_in_worker()
    {
        var service = Substitute.For<IWorkerLeaserService>();
        var leaser = Substitute.For<IWorkerLeaser>();
        leaser.WouldLeaseBuiltInWorker(Arg.Any<CancellationToken>()).Returns(true);
        // Only the default pool's id, WorkerPools-2, is wired to the leaser, so getting that
        // leaser back proves the default was chosen over WorkerPools-1.
        service.GetLeaserForResolvedPool(new WorkerPoolId("WorkerPools-2"), Arg.Any<CancellationToken>()).Returns(leaser);
        var factory = Factory(service,
            new StaticWorkerPool("WorkerPools-1", Space, "Linux", "linux"),
            new StaticWorkerPool("WorkerPools-2", Space, "Default", "default", "", isDefault: true));

        // Passing null as the pool id is what sends both calls to the default pool.
        Assert.True(await factory.WouldLeaseBuiltInWorkerForPoolId(null, CancellationToken.None));
        Assert.Same(leaser, await factory.GetLeaserForPool(null, CancellationToken.None));
    }

    [Fact]
    public async Task Worker_leasing_without_a_pool_fails_when_no_pool_is_the_default()
    {
        var factory = Factory(Substitute.For<IWorkerLeaserService>(), new StaticWorkerPool("WorkerPools-1", Space, "Linux", "linux"));

        // With no default pool there is no id to resolve, and the factory reports this as
        // ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => factory.GetLeaserForPool(null, CancellationToken.None));
    }
}
