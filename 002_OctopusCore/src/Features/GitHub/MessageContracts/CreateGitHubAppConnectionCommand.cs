/*
 * A space-scoped command that names one installation and the repository ids to include. It returns
 * a GitHubAppConnectionId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class CreateGitHubAppConnectionCommand : ICommand<CreateGitHubAppConnectionCommand, GitHubAppConnectionId>, ISpaceScoped
{
    protected CreateGitHubAppConnectionCommand()
    {
    }

    /// <summary>
    /// The string[] argument is stored by reference in the IReadOnlyList property and is not
    /// copied, so changes to the array after construction show through the command.
    /// </summary>
    public CreateGitHubAppConnectionCommand(SpaceId spaceId, string installationId, string[] repositoryIds)
    {
        SpaceId = spaceId;
        InstallationId = installationId;
        RepositoryIds = repositoryIds;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public string InstallationId { get; set; }

    /// <summary>
    /// [Required] rejects only a null list, so an empty list passes validation.
    /// </summary>
    [Required]
    public IReadOnlyList<string> RepositoryIds { get; set; }
}
