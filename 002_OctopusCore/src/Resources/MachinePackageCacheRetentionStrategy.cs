/*
 * Keeps the default package cache retention or retains packages by quantity.
 */
namespace Octopus.Core.Resources
{
    public enum MachinePackageCacheRetentionStrategy
    {
        Default,
        Quantities
    }
}
