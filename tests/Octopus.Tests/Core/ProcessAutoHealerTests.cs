/*
 * Tests that auto-healing a process removes references to worker pools, environments and channels
 * missing from their stores, while keeping references that still resolve. The stores are
 * substitutes whose queries return fixed document lists. The process is a substitute exposing two
 * actions, which the healer changes in place.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;

namespace Octopus.Tests.Core;

public class ProcessAutoHealerTests
{
    static readonly SpaceId Space = new("Spaces-1");

    /// <summary>
    /// Both WithQueryContext overloads return the same store, so whichever one the healer calls,
    /// its Query still yields the given documents. Query builds a new queryable on each call.
    /// </summary>
    static IDocumentStore<T, string> Store<T>(params T[] documents) where T : class, Octopus.Data.Model.IId<string>
    {
        var store = Substitute.For<IDocumentStore<T, string>>();
        store.WithQueryContext(default!, default!).ReturnsForAnyArgs(store);
        ((IReadOnlyDocumentStore<T, string>)store).WithQueryContext(default!, default).ReturnsForAnyArgs(store);
        store.Query().Returns(_ => documents.AsQueryable());
        return store;
    }

    [Fact]
    public void Auto_heal_drops_only_the_worker_pools_environments_and_channels_that_no_longer_exist()
    {
        // Every id this action uses exists in the stores, so nothing on it may change.
        var kept = new DeploymentAction { Name = "kept", WorkerPoolIdOrName = new WorkerPoolIdOrName("WorkerPools-1") };
        kept.Environments.Add(new DeploymentEnvironmentIdOrName("Environments-1"));
        kept.Channels.Add(new ChannelIdOrName("Channels-1"));
        // The 9-suffixed pool, excluded environment and channel exist in no store, while
        // Environments-1 and Channels-1 do.
        var stale = new DeploymentAction { Name = "stale", WorkerPoolIdOrName = new WorkerPoolIdOrName("WorkerPools-9") };
        stale.Environments.Add(new DeploymentEnvironmentIdOrName("Environments-1"));
        stale.ExcludedEnvironments.Add(new DeploymentEnvironmentIdOrName("Environments-9"));
        stale.Channels.Add(new ChannelIdOrName("Channels-1"));
        stale.Channels.Add(new ChannelIdOrName("Channels-9"));
        var process = Substitute.For<IProcess>();
        process.AllActions.Returns(_ => new[] { kept, stale });

        var healer = new ProcessAutoHealer(Substitute.For<Serilog.ILogger>(),
            Store<WorkerPool>(new StaticWorkerPool("WorkerPools-1", Space, "Default", "default")),
            Store<DeploymentEnvironmentBase>(new StaticDeploymentEnvironment(Space, new DeploymentEnvironmentId("Environments-1"), "Production", "production")),
            Store(new Channel(Space, new ChannelId("Channels-1"), "default", "Default")));
        healer.AutoHealProcess(process);

        Assert.Equal("WorkerPools-1", kept.WorkerPoolIdOrName?.Value);
        // A missing worker pool is cleared to null rather than kept.
        Assert.Null(stale.WorkerPoolIdOrName);
        Assert.Equal(new[] { "Environments-1" }, stale.Environments.Select(e => e.Value));
        Assert.Empty(stale.ExcludedEnvironments);
        Assert.Equal(new[] { "Channels-1" }, stale.Channels.Select(c => c.Value));
        Assert.Equal(new[] { "Channels-1" }, kept.Channels.Select(c => c.Value));
    }
}
