namespace Octopus.Core.Model.Policies
{
    /// <summary>
    /// Retention is counted in items or in days.
    /// </summary>
    public enum MachinePackageCacheRetentionUnit
    {
        Items,
        Day
    }
}
