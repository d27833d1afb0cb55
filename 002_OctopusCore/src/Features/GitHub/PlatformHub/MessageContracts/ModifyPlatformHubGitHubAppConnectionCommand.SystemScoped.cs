/*
 * A system-scoped command that carries a connection id and a list of repository ids, with no
 * SpaceId. It is answered by an empty ModifyPlatformHubGitHubAppConnectionResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class ModifyPlatformHubGitHubAppConnectionCommand : ICommand<ModifyPlatformHubGitHubAppConnectionCommand, ModifyPlatformHubGitHubAppConnectionResponse>, ISystemScoped
{
    protected ModifyPlatformHubGitHubAppConnectionCommand()
    {
    }

    public ModifyPlatformHubGitHubAppConnectionCommand(GitHubAppConnectionId id,
        IReadOnlyList<string> repositoryIds)
    {
        Id = id;
        RepositoryIds = repositoryIds;
    }

    [Required]
    public GitHubAppConnectionId Id { get; protected set; }

    /// <summary>
    /// Unlike Id, RepositoryIds has a public setter and can be replaced after construction.
    /// [Required] rejects null but not an empty list.
    /// </summary>
    [Required]
    public IReadOnlyList<string> RepositoryIds { get; set; }
}
