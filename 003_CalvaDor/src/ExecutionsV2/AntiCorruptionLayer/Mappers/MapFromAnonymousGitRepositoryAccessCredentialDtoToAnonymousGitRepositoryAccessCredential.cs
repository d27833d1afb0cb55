/*
 * Returns a fresh AnonymousGitRepositoryAccessCredential for any input, because none of the DTO's
 * members are read.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAnonymousGitRepositoryAccessCredentialDtoToAnonymousGitRepositoryAccessCredential
{
    public static AnonymousGitRepositoryAccessCredential Map(AnonymousGitRepositoryAccessCredentialDto dto)
    {
        return new AnonymousGitRepositoryAccessCredential();
    }
}
