/*
 * A system-scoped command that carries a connection id and a list of repository ids, with no
 * SpaceId. It is answered by an empty RecoverPlatformHubGitHubAppConnectionResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class RecoverPlatformHubGitHubAppConnectionCommand : ICommand<RecoverPlatformHubGitHubAppConnectionCommand, RecoverPlatformHubGitHubAppConnectionResponse>, ISystemScoped
{
    protected RecoverPlatformHubGitHubAppConnectionCommand()
    {
    }

    public RecoverPlatformHubGitHubAppConnectionCommand(GitHubAppConnectionId id,
        IReadOnlyList<string> repositoryIds)
    {
        Id = id;
        RepositoryIds = repositoryIds;
    }

    [Required]
    public GitHubAppConnectionId Id { get; protected set; }

    /// <summary>
    /// RepositoryIds keeps a public setter while Id does not. The list is stored by reference, and
    /// [Required] accepts an empty list.
    /// </summary>
    [Required]
    public IReadOnlyList<string> RepositoryIds { get; set; }
}
