/*
 * Converts a username/password git credential into its DTO. The password is copied into the DTO
 * as-is, along with the username.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromUsernamePasswordGitRepositoryAccessCredentialToUsernamePasswordGitRepositoryAccessCredentialDto
{
    public static UsernamePasswordGitRepositoryAccessCredentialDto Map(UsernamePasswordGitRepositoryAccessCredential usernamePassword)
    {
        return new UsernamePasswordGitRepositoryAccessCredentialDto(usernamePassword.Username, usernamePassword.Password);
    }
}
