/*
 * Maps a domain DependencyIdentity to the worker-leasing ExecutionsDependencyIdentity. It
 * dispatches on runtime type to container, package or Git resource mappers and returns null for
 * null.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDependencyIdentityToExecutionsDependencyIdentity
{
    [return: NotNullIfNotNull(nameof(dependencyIdentity))]
    public static ExecutionsDependencyIdentity? Map(DependencyIdentity? dependencyIdentity)
    {
        // Arms match top to bottom, and the ContainerPackageIdentity arm sits before the general
        // PackageIdentity arm so that container identities reach the container-specific mapper.
        // Any unlisted type throws NotSupportedException.
        return dependencyIdentity switch
        {
            null => null,
            ContainerPackageIdentity containerPackage => MapFromContainerPackageIdentityToExecutionsContainerPackageIdentity.Map(containerPackage),
            PackageIdentity packageIdentity => MapFromPackageIdentityToExecutionsPackageIdentity.Map(packageIdentity),
            GitResourceIdentity gitResource => MapFromGitResourceIdentityToExecutionsGitResourceIdentity.Map(gitResource),
            _ => throw new NotSupportedException($"Unsupported DependencyIdentity type: {dependencyIdentity?.GetType().Name}")
        };
    }
}
