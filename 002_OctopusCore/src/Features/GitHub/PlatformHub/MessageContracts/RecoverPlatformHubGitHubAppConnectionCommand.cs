/*
 * Command contract for recovering a PlatformHub GitHub App connection with a given set of
 * repository ids, paired with an empty response type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class RecoverPlatformHubGitHubAppConnectionCommand(
    GitHubAppConnectionId id,
    string[] repositoryIds)
    : ICommand<RecoverPlatformHubGitHubAppConnectionCommand, RecoverPlatformHubGitHubAppConnectionResponse>
{
    /// <summary>
    /// Both properties have public setters, so they can be replaced after construction.
    /// </summary>
    [Required] public GitHubAppConnectionId Id { get; set; } = id;

    [Required] public IReadOnlyList<string> RepositoryIds { get; set; } = repositoryIds;
}

[MessageContract]
public class RecoverPlatformHubGitHubAppConnectionResponse;
