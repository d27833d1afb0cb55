/*
 * A system-scoped command that names one connection by id alone, with no SpaceId. It is answered
 * by an empty RefreshPlatformHubGitHubAppConnectionByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class RefreshPlatformHubGitHubAppConnectionByIdCommand : ICommand<RefreshPlatformHubGitHubAppConnectionByIdCommand, RefreshPlatformHubGitHubAppConnectionByIdResponse>, ISystemScoped
{
    protected RefreshPlatformHubGitHubAppConnectionByIdCommand()
    {
    }

    /// <summary>
    /// The id is settable only here or by subclasses. The protected constructor leaves it null,
    /// which [Required] rejects.
    /// </summary>
    public RefreshPlatformHubGitHubAppConnectionByIdCommand(GitHubAppConnectionId id)
    {
        Id = id;
    }

    [Required]
    public GitHubAppConnectionId Id { get; protected set; }
}
