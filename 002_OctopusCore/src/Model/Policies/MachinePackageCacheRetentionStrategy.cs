namespace Octopus.Core.Model.Policies
{
    /// <summary>
    /// Default is the zero value, used when no strategy has been chosen.
    /// </summary>
    public enum MachinePackageCacheRetentionStrategy
    {
        Default,
        FreeSpace,
        Quantities,
        // The strategies a step's package acquisition asks for (mapped from the executions' own
        // enum): keep nothing in the cache, or keep the package only for the time being.
        Never,
        TemporarilyKeep
    }
}
