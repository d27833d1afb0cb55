/*
 * A version range that answers whether a given version falls inside it.
 */
using Octopus.Versioning;

namespace Octopus.Core.Packages.Ranges
{
    public interface IVersionRange
    {
        bool Satisfies(IVersion version);
    }
}
