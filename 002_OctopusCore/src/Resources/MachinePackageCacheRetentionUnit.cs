/*
 * The unit for package cache retention. Items is the only one.
 */
namespace Octopus.Core.Resources
{
    public enum MachinePackageCacheRetentionUnit
    {
        Items
    }
}
