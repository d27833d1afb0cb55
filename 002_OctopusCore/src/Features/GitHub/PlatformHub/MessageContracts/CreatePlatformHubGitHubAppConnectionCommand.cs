/*
 * Command contract for creating a PlatformHub GitHub App connection from an installation id and
 * the chosen repository ids; handling it yields the new connection's id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class CreatePlatformHubGitHubAppConnectionCommand(string installationId, string[] repositoryIds)
    : ICommand<CreatePlatformHubGitHubAppConnectionCommand, GitHubAppConnectionId>
{
    /// <summary>
    /// Passes null for both values, so they must be assigned through the public setters afterwards.
    /// </summary>
    protected CreatePlatformHubGitHubAppConnectionCommand() : this(default!, default!)
    {
    }

    [Required]
    public string InstallationId { get; set; } = installationId;
    [Required]
    public IReadOnlyList<string> RepositoryIds { get; set; } = repositoryIds;
}
