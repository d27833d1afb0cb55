/*
 * Converts a GitHub App connection credential to its DTO by unwrapping the typed connection id to
 * its Value, the inverse of the DTO-to-credential mapper.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromGitHubAppConnectionGitRepositoryAccessCredentialToGitHubAppConnectionGitRepositoryAccessCredentialDto
    {
        public static GitHubAppConnectionGitRepositoryAccessCredentialDto Map(GitHubAppConnectionGitRepositoryAccessCredential gitHub)
        {
            return new GitHubAppConnectionGitRepositoryAccessCredentialDto(gitHub.GitHubAppConnectionId.Value);
        }
    }
}
