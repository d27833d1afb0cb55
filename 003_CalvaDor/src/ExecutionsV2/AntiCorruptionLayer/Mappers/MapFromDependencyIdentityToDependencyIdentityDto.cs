/*
 * Converts a domain DependencyIdentity into its message DTO, routing package and Git resource
 * identities to their own mappers and passing null straight through.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDependencyIdentityToDependencyIdentityDto
{
    /// <summary>
    /// Tells the compiler that a non-null argument yields a non-null result, so callers passing a
    /// known value need no null check.
    /// </summary>
    [return: NotNullIfNotNull(nameof(dependencyIdentity))]
    public static DependencyIdentityDto? Map(DependencyIdentity? dependencyIdentity)
    {
        // Arms match top to bottom. An identity that is neither a package nor a Git resource
        // throws NotSupportedException naming its type.
        return dependencyIdentity switch
        {
            null => null,
            PackageIdentity packageIdentity => MapFromPackageIdentityToPackageIdentityDto.Map(packageIdentity),
            GitResourceIdentity gitResourceIdentity => MapFromGitResourceIdentityToGitResourceIdentityDto.Map(gitResourceIdentity),
            _ => throw new NotSupportedException($"Unsupported DependencyIdentity type: {dependencyIdentity?.GetType().Name}")
        };
    }
}
