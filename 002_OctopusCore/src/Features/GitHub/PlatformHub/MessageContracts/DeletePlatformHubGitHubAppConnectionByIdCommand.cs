/*
 * Command contract for deleting a PlatformHub GitHub App connection by id, paired with an empty
 * response type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class DeletePlatformHubGitHubAppConnectionByIdCommand(GitHubAppConnectionId id)
    : ICommand<DeletePlatformHubGitHubAppConnectionByIdCommand, DeletePlatformHubGitHubAppConnectionByIdResponse>
{
    /// <summary>
    /// Leaves Id null until it is assigned through the setter.
    /// </summary>
    protected DeletePlatformHubGitHubAppConnectionByIdCommand() : this(default!)
    {
    }

    [Required]
    public GitHubAppConnectionId Id { get; set; } = id;
}

[MessageContract]
public class DeletePlatformHubGitHubAppConnectionByIdResponse;
