/*
 * Pairs a package id with its version.
 */
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public interface IPackageVersion
    {
        string PackageId { get; }
        IVersion Version { get; }
    }
}
