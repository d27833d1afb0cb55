/*
 * Returns a new AnonymousGitRepositoryAccessCredentialDto for any input. The domain credential's
 * contents are never read.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAnonymousGitRepositoryAccessCredentialToAnonymousGitRepositoryAccessCredentialDto
{
    public static AnonymousGitRepositoryAccessCredentialDto Map(AnonymousGitRepositoryAccessCredential anonymous)
    {
        return new AnonymousGitRepositoryAccessCredentialDto();
    }
}
