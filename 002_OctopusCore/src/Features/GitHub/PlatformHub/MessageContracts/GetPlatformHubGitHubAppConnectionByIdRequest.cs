/*
 * Request contract carrying the id of one PlatformHub GitHub App connection, which the get-by-id
 * handler passes to its service.
 */
using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;

[MessageContract]
public class GetPlatformHubGitHubAppConnectionByIdRequest(GitHubAppConnectionId id)
    : IRequest<GetPlatformHubGitHubAppConnectionByIdRequest, GetPlatformHubGitHubAppConnectionByIdResponse>
{
    protected GetPlatformHubGitHubAppConnectionByIdRequest() : this(default!)
    {
    }

    /// <summary>
    /// The protected setter means only this type or a subclass can change Id after construction.
    /// </summary>
    [Required] [UsedImplicitly] public GitHubAppConnectionId Id { get; protected set; } = id;
}
