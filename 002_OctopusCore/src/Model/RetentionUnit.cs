/*
 * Unit for a retention limit: counted in days or in items.
 */
namespace Octopus.Core.Model
{
    public enum RetentionUnit
    {
        Days,
        Items
    }
}
