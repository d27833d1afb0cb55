/*
 * Describes one connection with its ids, a status string, and its repositories split into known
 * and unknown lists. It can also carry optional installation details and a user-facing status
 * message.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppConnectionByIdResponse
{
    protected GetGitHubAppConnectionByIdResponse()
    {
    }

    /// <summary>
    /// The constructor fills the five [Required] members. Installation and StatusUserMessage are
    /// not parameters, so they stay null unless set afterwards through their public setters.
    /// </summary>
    public GetGitHubAppConnectionByIdResponse(SpaceId spaceId,
        GitHubAppConnectionId id,
        IReadOnlyList<GitHubRepositoryResponse> repositories,
        IReadOnlyList<GitHubUnknownRepositoryResponse> unknownRepositories,
        string status)
    {
        SpaceId = spaceId;
        Id = id;
        Repositories = repositories;
        UnknownRepositories = unknownRepositories;
        Status = status;
    }

    [Required]
    public SpaceId SpaceId { get; protected set; }

    [Required]
    public GitHubAppConnectionId Id { get; protected set; }

    [Optional]
    public GitHubAppInstallation Installation { get; set; }

    [Required]
    public IReadOnlyList<GitHubRepositoryResponse> Repositories { get; protected set; }

    /// <summary>
    /// This list is separate from Repositories and uses its own element type. Both lists are
    /// [Required], so each must be non-null, but either may be empty.
    /// </summary>
    [Required]
    public IReadOnlyList<GitHubUnknownRepositoryResponse> UnknownRepositories { get; protected set; }

    [Required]
    public string Status { get; protected set; }

    [Optional]
    public string StatusUserMessage { get; set; }
}
