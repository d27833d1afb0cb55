/*
 * Identifies one GitHub App connection by SpaceId and GitHubAppConnectionId for deletion. It is
 * answered by an empty DeleteGitHubAppConnectionByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class DeleteGitHubAppConnectionByIdCommand : ICommand<DeleteGitHubAppConnectionByIdCommand, DeleteGitHubAppConnectionByIdResponse>, ISpaceScoped
{
    protected DeleteGitHubAppConnectionByIdCommand()
    {
    }

    public DeleteGitHubAppConnectionByIdCommand(SpaceId spaceId, GitHubAppConnectionId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    /// <summary>
    /// Unlike the by-id request contract, both ids here have public setters, so they can be changed
    /// after construction.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public GitHubAppConnectionId Id { get; set; }
}
