/*
 * Converts a platform hub reference git credential into its DTO by unwrapping the typed credential
 * id to its `Value`. This is the reverse of the DTO-to-credential mapper.
 */
using Octopus.Core.Model.GitCredentials.PlatformHub;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlatformHubReferenceGitRepositoryAccessCredentialToPlatformHubReferenceGitRepositoryAccessCredentialDto
{
    public static PlatformHubReferenceGitRepositoryAccessCredentialDto Map(PlatformHubReferenceGitRepositoryAccessCredential platformHub)
    {
        return new PlatformHubReferenceGitRepositoryAccessCredentialDto(platformHub.GitCredentialId.Value);
    }
}
