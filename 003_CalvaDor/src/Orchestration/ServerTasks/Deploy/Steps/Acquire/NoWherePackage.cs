using Octopus.Core.Packages;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

/// <summary>
/// A package version acquired nowhere: it is neither downloaded nor staged on any machine, so it
/// carries only the package id and the version.
/// </summary>
public class NoWherePackage : IVersionedPackage
{
    public NoWherePackage(string packageId, IVersion version)
    {
        PackageId = packageId;
        Version = version;
    }

    public string PackageId { get; }

    public IVersion Version { get; }

}
