using CalvaDor.MessageContracts.Features.GitCredentials;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    // Git repositories are referenced in a few ways throughout the built-in Git resource support. Not all of them
    // make sense for workers to be able to consume, but the ones that do are here. These types should remain mirrors
    // of the corresponding versions found in GitPersistenceSettings.cs, so that they can be used in a more platform
    // agnostic environment.

    public record ExecutionsReferenceGitRepositoryAccessCredential
        : ExecutionsGitRepositoryAccessCredential
    {
        /// <summary>
        /// Carries only the id of a stored git credential; resolving it to actual secrets happens
        /// elsewhere.
        /// </summary>
        public ExecutionsReferenceGitRepositoryAccessCredential(GitCredentialId gitCredentialId)
        {
            GitCredentialId = gitCredentialId;
        }

        public override ExecutionsGitRepositoryAccessCredentialType Type => ExecutionsGitRepositoryAccessCredentialType.Reference;

        public GitCredentialId GitCredentialId { get; }
    }
}
