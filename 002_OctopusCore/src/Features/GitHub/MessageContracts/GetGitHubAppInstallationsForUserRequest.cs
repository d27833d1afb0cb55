using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitHub.MessageContracts;

/// <summary>
/// Lists installations in the context of one space.
/// </summary>
[MessageContract]
public class GetGitHubAppInstallationsForUserRequest : IRequest<GetGitHubAppInstallationsForUserRequest, GetGitHubAppInstallationsForUserResponse>, ISpaceScoped
{
    protected GetGitHubAppInstallationsForUserRequest()
    {
    }

    public GetGitHubAppInstallationsForUserRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// Required space, fixed after construction.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; protected set; }

    /// <summary>
    /// If set to true will exclude any installations that are already connected to Octopus.
    /// </summary>
    [Optional]
    public bool? ExcludeConnected { get; set; }
}
