/*
 * Checks that batching machines for a cluster task returns every machine in one batch when the
 * cluster's maximum task limit is reported as zero. Tentacle upgrade parallelism is set to 20.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Machines;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;

namespace Octopus.Tests.Core.Machines;

public class ClusterTaskCapacityMachineBatcherTests
{
    [Fact]
    public async Task A_cluster_task_limit_of_zero_still_puts_the_machines_in_one_batch()
    {
        var clusterService = Substitute.For<IOctopusClusterService>();
        clusterService.GetClusterMaxTaskLimit(null, Arg.Any<CancellationToken>()).Returns(0);
        var parallelism = Substitute.For<IIntraTaskParallelism>();
        parallelism.ForTentacleUpgrades.Returns(20);
        var space = new SpaceId("Spaces-1");
        Machine[] machines =
        [
            new DeploymentTarget(space, new MachineId("Machines-1"), "web01", "web01", Substitute.For<Endpoint>()),
            new DeploymentTarget(space, new MachineId("Machines-2"), "web02", "web02", Substitute.For<Endpoint>())
        ];

        // The awaited batches are materialized into an array so their count can be asserted.
        var batches = (await new ClusterTaskCapacityMachineBatcher(clusterService, parallelism).ToBatches(machines, CancellationToken.None)).ToArray();

        // The single batch holds both machines in their original order.
        Assert.Equal(machines, Assert.Single(batches));
    }
}
