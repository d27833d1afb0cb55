/*
 * Command contract asking for one PlatformHub GitHub App connection to be refreshed by id.
 */
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class RefreshPlatformHubGitHubAppConnectionByIdCommand(GitHubAppConnectionId id)
    : ICommand<RefreshPlatformHubGitHubAppConnectionByIdCommand, RefreshPlatformHubGitHubAppConnectionByIdResponse>
{
    /// <summary>
    /// Id is the only input; the refresh handler forwards it unchanged.
    /// </summary>
    [Required] [UsedImplicitly] public GitHubAppConnectionId Id { get; protected set; } = id;
}
