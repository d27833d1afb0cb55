/*
 * Response contract for one PlatformHub GitHub App connection. Id, known and unknown repositories,
 * and status are fixed by the constructor, while the installation and a user-facing status message
 * are optional and settable.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitHubAppConnectionByIdResponse(
    GitHubAppConnectionId id,
    IReadOnlyList<GitHubRepositoryResponse> repositories,
    IReadOnlyList<GitHubUnknownRepositoryResponse> unknownRepositories,
    string status)
{
    /// <summary>
    /// Every constructor-set property starts as null here; the ! only silences nullable warnings.
    /// </summary>
    protected GetPlatformHubGitHubAppConnectionByIdResponse() : this(default!, default!, default!, default!)
    {
    }

    [Required] public GitHubAppConnectionId Id { get; protected set; } = id;
    [Optional] public GitHubAppInstallation? Installation { get; set; }

    [Required] public IReadOnlyList<GitHubRepositoryResponse> Repositories { get; protected set; } = repositories;

    [Required]
    public IReadOnlyList<GitHubUnknownRepositoryResponse> UnknownRepositories { get; protected set; } = unknownRepositories;

    [Required] public string Status { get; protected set; } = status;

    /// <summary>
    /// Filled from the service result's UserMessage by the get-by-id handler.
    /// </summary>
    [Optional] public string? StatusUserMessage { get; set; }
}
