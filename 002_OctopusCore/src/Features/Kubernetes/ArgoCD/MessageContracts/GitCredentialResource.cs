/*
 * Two IMatchedGitCredential shapes that are built from repository access credentials through
 * static factory methods, because both constructors are private. CredentialType returns the class
 * name via nameof, which gives each shape a fixed discriminator string.
 */
using Octopus.Core.Model.GitCredentials;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    public class ReferenceGitCredential : IMatchedGitCredential
    {
        private ReferenceGitCredential(GitCredentialId gitCredentialId)
        {
            GitCredentialId = gitCredentialId;
        }

        /// <summary>
        /// nameof yields the literal "ReferenceGitCredential", so renaming the class changes this
        /// value.
        /// </summary>
        public string CredentialType => nameof(ReferenceGitCredential);
        public GitCredentialId GitCredentialId { get; set; }

        public static ReferenceGitCredential FromGitRepositoryAccessCredential(
            ReferenceGitRepositoryAccessCredential referenceGitRepositoryAccessCredential)
        {
            // Of the access credential's data, only GitCredentialId is carried over.
            return new ReferenceGitCredential(referenceGitRepositoryAccessCredential.GitCredentialId);
        }
    }

    public class GitHubAppCredential : IMatchedGitCredential
    {
        public string CredentialType => nameof(GitHubAppCredential);

        private GitHubAppCredential()
        {
        }

        public static GitHubAppCredential FromGitRepositoryAccessCredential(
            GitHubAppConnectionGitRepositoryAccessCredential repositoryAcessCredential)
        {
            return new GitHubAppCredential();
        }
    }
}
