/*
 * Splits machines into batches round-robin. The number of batches is the machine count divided by
 * the per-task parallelism for upgrades, rounded up, capped at the cluster's task limit and never
 * below one. For example, 10 machines with a parallelism of 4 give 3. With a cluster limit of 2,
 * that drops to 2 batches: machines 0, 2, 4, 6 and 8 go into one and the rest into the other.
 */
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Machines;

namespace Octopus.Core.Features.Machines;

public class ClusterTaskCapacityMachineBatcher : IMachineBatcher
{
    private readonly IOctopusClusterService clusterService;
    private readonly IIntraTaskParallelism intraTaskParallelism;

    public ClusterTaskCapacityMachineBatcher(IOctopusClusterService clusterService, IIntraTaskParallelism intraTaskParallelism)
    {
        this.clusterService = clusterService;
        this.intraTaskParallelism = intraTaskParallelism;
    }

    private int IntraTaskParallelism => intraTaskParallelism.ForTentacleUpgrades;

    public async Task<IEnumerable<Machine[]>> ToBatches(Machine[] machines, CancellationToken cancellationToken)
    {
        if (machines.Length == 0)
        {
            return Array.Empty<Machine[]>();
        }

        var taskCount = await CalculateTaskCount(machines.Length, cancellationToken);

        var batches = Enumerable.Range(0, taskCount)
            .Select(_ => new List<Machine>())
            .ToArray();

        var numberOfBatches = batches.Length;
        var nextBatchIndex = 0;
        foreach (var machine in machines)
        {
            // Wraps the index back to the first batch once it reaches the batch count. The check
            // is also true at index 0, where resetting changes nothing.
            if (nextBatchIndex % numberOfBatches == 0)
            {
                nextBatchIndex = 0;
            }
            batches[nextBatchIndex].Add(machine);
            nextBatchIndex++;
        }

        // The projection is deferred, so each enumeration builds fresh arrays from the lists.
        return batches.Select(x => x.ToArray());
    }

    private async Task<int> CalculateTaskCount(int numberOfMachines, CancellationToken cancellationToken)
    {
        var maximumNumberOfClusterTasks = await clusterService.GetClusterMaxTaskLimit(null, cancellationToken);
        // The outer Math.Max keeps at least one batch even when the cluster limit is zero or
        // negative, so the modulo and indexing above never see zero batches.
        return Math.Max(Math.Min(RoundUpDivision(numberOfMachines, IntraTaskParallelism), maximumNumberOfClusterTasks), 1);
    }

    private static int RoundUpDivision(int numerator, int denominator)
    {
        // Ceiling division for a positive numerator: 8/4 gives (7/4)+1 = 2, and 9/4 gives (8/4)+1
        // = 3. A zero machine count never reaches it because ToBatches returns early.
        return ((numerator - 1) / denominator) + 1;
    }
}
