/*
 * Converts a username/password git credential DTO into the core credential. Username and password
 * are copied unchanged, with no wrapping or masking here.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromUsernamePasswordGitRepositoryAccessCredentialDtoToUsernamePasswordGitRepositoryAccessCredential
{
    public static UsernamePasswordGitRepositoryAccessCredential Map(UsernamePasswordGitRepositoryAccessCredentialDto usernamePassword)
    {
        return new UsernamePasswordGitRepositoryAccessCredential(usernamePassword.Username, usernamePassword.Password);
    }
}
