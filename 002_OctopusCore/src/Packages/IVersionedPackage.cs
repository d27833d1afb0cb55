/*
 * The minimal shape of anything identified by a package id and a version.
 */
using Octopus.Diagnostics;
using Octopus.Versioning;

namespace Octopus.Core.Packages;

public interface IVersionedPackage
{
    string PackageId { get; }
    IVersion Version { get; }
}
