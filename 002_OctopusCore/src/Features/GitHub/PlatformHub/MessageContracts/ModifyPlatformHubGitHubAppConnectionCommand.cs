/*
 * Command contract for changing which repositories a PlatformHub GitHub App connection covers; the
 * modify handler passes RepositoryIds and Id to the modify service.
 */
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class ModifyPlatformHubGitHubAppConnectionCommand(GitHubAppConnectionId id, IReadOnlyList<string> repositoryIds)
    : ICommand<ModifyPlatformHubGitHubAppConnectionCommand, ModifyPlatformHubGitHubAppConnectionResponse>
{
    /// <summary>
    /// Unlike the create command, this type has no parameterless constructor, so instances come
    /// only from the primary constructor.
    /// </summary>
    [Required] [UsedImplicitly] public IReadOnlyList<string> RepositoryIds { get; protected set; } = repositoryIds;

    [Required] [UsedImplicitly] public GitHubAppConnectionId Id { get; protected set; } = id;
}
