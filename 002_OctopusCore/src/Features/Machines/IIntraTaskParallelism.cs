namespace Octopus.Core.Features.Machines;

/// <summary>
/// Extensions can use this to configure the amount of parallelism used by upgrades.
/// </summary>
public interface IIntraTaskParallelism
{
    /// <summary>
    /// Controls how many batches to create/process in parallel upgrading tentacles - default 20. 
    /// </summary>
    int ForTentacleUpgrades { get; }
}
