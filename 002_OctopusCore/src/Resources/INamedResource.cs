/*
 * Resource that exposes a read-only Name string.
 */
namespace Octopus.Core.Resources
{
    public interface INamedResource
    {
        string Name { get; }
    }
}
