namespace Octopus.Core.Model.Policies
{
    /// <summary>
    /// Default is the zero value, used when no strategy has been chosen.
    /// </summary>
    public enum MachinePackageCacheRetentionStrategy
    {
        Default,
        FreeSpace,
        Quantities
    }
}
