/*
 * Git access credential that refers to a platform hub Git credential by id instead of holding
 * secrets itself. A null id throws ArgumentNullException, and the id has only a private setter.
 * DeepClone returns this same instance rather than a copy, and Type is always
 * PlatformHubReference.
 */
using System;
using JetBrains.Annotations;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.GitCredentials.PlatformHub;

public record PlatformHubReferenceGitRepositoryAccessCredential : GitRepositoryAccessCredential, IDeepCloneable<PlatformHubReferenceGitRepositoryAccessCredential>
{
    public PlatformHubReferenceGitRepositoryAccessCredential(GitCredentialId gitCredentialId)
    {
        GitCredentialId = gitCredentialId ?? throw new ArgumentNullException(nameof(gitCredentialId));
    }

    [UsedImplicitly]
    public override GitRepositoryAccessCredentialType Type { get; } = GitRepositoryAccessCredentialType.PlatformHubReference;

    public GitCredentialId GitCredentialId { get; private set; }

    public override PlatformHubReferenceGitRepositoryAccessCredential DeepClone()
    {
        return this;
    }
}
