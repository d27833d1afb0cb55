/*
 * Git access credential that points to a stored Git credential by its id rather than carrying a
 * username or password. The constructor rejects a null id, and the id can only be set privately.
 * Type is always ReferenceCredential, and DeepClone hands back the same instance.
 */
namespace Octopus.Core.Model.GitCredentials
{
    using System;
    using JetBrains.Annotations;
    using Octopus.Data.Model.Cloning;
    using CalvaDor.MessageContracts.Features.GitCredentials;
    using CalvaDor.MessageContracts.Features.Projects;

    public record ReferenceGitRepositoryAccessCredential : GitRepositoryAccessCredential, IDeepCloneable<ReferenceGitRepositoryAccessCredential>
    {
        public ReferenceGitRepositoryAccessCredential(GitCredentialId gitCredentialId)
        {
            GitCredentialId = gitCredentialId ?? throw new ArgumentNullException(nameof(gitCredentialId));
        }

        [UsedImplicitly]
        public override GitRepositoryAccessCredentialType Type { get; } = GitRepositoryAccessCredentialType.ReferenceCredential;

        public GitCredentialId GitCredentialId { get; private set; }

        public override ReferenceGitRepositoryAccessCredential DeepClone()
        {
            return this;
        }
    }
}
