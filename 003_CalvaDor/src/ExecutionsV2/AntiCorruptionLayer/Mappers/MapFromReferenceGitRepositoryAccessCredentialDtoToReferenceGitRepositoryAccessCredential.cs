/*
 * Converts a reference git credential DTO into the core credential. The DTO's id goes through
 * `ToGitCredentialId` to become the typed id.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromReferenceGitRepositoryAccessCredentialDtoToReferenceGitRepositoryAccessCredential
{
    public static ReferenceGitRepositoryAccessCredential Map(ReferenceGitRepositoryAccessCredentialDto reference)
    {
        return new ReferenceGitRepositoryAccessCredential(reference.GitCredentialId.ToGitCredentialId());
    }
}
