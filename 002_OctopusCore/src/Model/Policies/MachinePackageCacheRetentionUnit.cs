namespace Octopus.Core.Model.Policies
{
    /// <summary>
    /// Items is the only unit, so retention is counted in items.
    /// </summary>
    public enum MachinePackageCacheRetentionUnit
    {
        Items
    }
}
