/*
 * Converts a platform hub reference git credential DTO into the core credential. The raw id is
 * turned into a typed id through `ToGitCredentialId`.
 */
using Octopus.Core.Model.GitCredentials.PlatformHub;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPlatformHubReferenceGitRepositoryAccessCredentialDtoToPlatformHubReferenceGitRepositoryAccessCredential
{
    public static PlatformHubReferenceGitRepositoryAccessCredential Map(PlatformHubReferenceGitRepositoryAccessCredentialDto platformHub)
    {
        return new PlatformHubReferenceGitRepositoryAccessCredential(platformHub.GitCredentialId.ToGitCredentialId());
    }
}
