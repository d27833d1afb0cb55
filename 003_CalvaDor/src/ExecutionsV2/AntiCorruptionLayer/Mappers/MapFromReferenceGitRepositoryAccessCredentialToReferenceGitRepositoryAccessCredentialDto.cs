/*
 * Converts a reference git credential into its DTO, carrying only the underlying `Value` of the
 * typed credential id.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromReferenceGitRepositoryAccessCredentialToReferenceGitRepositoryAccessCredentialDto
{
    public static ReferenceGitRepositoryAccessCredentialDto Map(ReferenceGitRepositoryAccessCredential reference)
    {
        return new ReferenceGitRepositoryAccessCredentialDto(reference.GitCredentialId.Value);
    }
}
