/*
 * Marks a Git repository as accessed without credentials, and carries no data beyond its fixed
 * Anonymous type.
 */
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.GitCredentials;

public record AnonymousGitRepositoryAccessCredential : GitRepositoryAccessCredential, IDeepCloneable<AnonymousGitRepositoryAccessCredential>
{
    readonly GitRepositoryAccessCredentialType type = GitRepositoryAccessCredentialType.Anonymous;
    public override GitRepositoryAccessCredentialType Type => type;
    public override AnonymousGitRepositoryAccessCredential DeepClone()
    {
        // Returning the same instance works because the record holds nothing that can change after
        // construction.
        return this;
    }
}
