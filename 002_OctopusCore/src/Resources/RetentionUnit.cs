/*
 * Says whether retention is counted in days or in items.
 */
namespace Octopus.Core.Resources
{
    public enum RetentionUnit
    {
        Days,
        Items
    }
}
