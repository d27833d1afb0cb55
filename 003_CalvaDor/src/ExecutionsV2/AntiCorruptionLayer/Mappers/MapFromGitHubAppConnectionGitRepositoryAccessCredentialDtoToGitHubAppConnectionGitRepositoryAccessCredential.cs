/*
 * Builds the domain GitHub App connection credential from its DTO. The DTO's raw connection id is
 * turned into a typed GitHubAppConnectionId through the ToGitHubAppConnectionId extension, which
 * is called here as an ordinary static method.
 */
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitCredentials;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromGitHubAppConnectionGitRepositoryAccessCredentialDtoToGitHubAppConnectionGitRepositoryAccessCredential
    {
        public static GitHubAppConnectionGitRepositoryAccessCredential Map(GitHubAppConnectionGitRepositoryAccessCredentialDto gitHub)
        {
            return new GitHubAppConnectionGitRepositoryAccessCredential(
                GitHubAppConnectionIdExtensionMethods.ToGitHubAppConnectionId(gitHub.GitHubAppConnectionId)
            );
        }
    }
}
