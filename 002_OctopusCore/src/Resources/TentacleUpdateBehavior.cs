namespace Octopus.Core.Resources;

/// <summary>
/// NeverUpdate comes first, so it is the default value 0.
/// </summary>
public enum TentacleUpdateBehavior
{
    /// <summary>
    /// Tentacle will never update
    /// </summary>
    NeverUpdate,
    /// <summary>
    /// Octopus will attempt to update the Tentacle if there is an upgrade available
    /// </summary>
    Update
}
