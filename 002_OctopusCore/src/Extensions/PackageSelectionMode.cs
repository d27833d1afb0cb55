/*
 * Whether a package is selected immediately or deferred.
 */
namespace Octopus.Core.Extensions
{
    public enum PackageSelectionMode
    {
        Immediate,
        Deferred
    }
}
