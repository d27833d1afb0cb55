/*
 * A package that also exposes its release notes as text.
 */
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public interface IPackageWithReleaseNotes : IPackage
    {
        string ReleaseNotes { get; }
    }
}
