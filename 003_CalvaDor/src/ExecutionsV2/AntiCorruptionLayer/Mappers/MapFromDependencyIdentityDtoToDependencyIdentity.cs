/*
 * Turns a polymorphic DependencyIdentityDto back into a domain DependencyIdentity by dispatching
 * on its runtime type to the package or Git resource mapper.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDependencyIdentityDtoToDependencyIdentity
{
    public static DependencyIdentity Map(DependencyIdentityDto dto)
    {
        // Any other subtype reaches the discard arm and throws NotSupportedException naming its
        // runtime type.
        return dto switch
        {
            PackageIdentityDto packageDto => MapFromPackageIdentityDtoToPackageIdentity.Map(packageDto),
            GitResourceIdentityDto gitResourceDto => MapFromGitResourceIdentityDtoToGitResourceIdentity.Map(gitResourceDto),
            _ => throw new NotSupportedException($"Unsupported DependencyIdentityDto type: {dto.GetType().Name}")
        };
    }
}
