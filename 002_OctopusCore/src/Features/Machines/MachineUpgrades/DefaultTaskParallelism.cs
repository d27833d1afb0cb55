/*
 * Tentacle upgrades use the shared parallelism limit for mixed tasks.
 */
using Octopus.Core.Tasks;

namespace Octopus.Core.Features.Machines.MachineUpgrades;

public class DefaultTaskParallelism : IIntraTaskParallelism
{
    public int ForTentacleUpgrades => MaxParallelism.DefaultForMixedTasks;
}
