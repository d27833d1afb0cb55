using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.DeploymentTargets;

/// <summary>
/// Lists the deployment targets of a space by name, narrowed to the given ids and to a thumbprint
/// when these are given.
/// </summary>
[MessageContract]
public class GetAllDeploymentTargetsRequest : IRequest<GetAllDeploymentTargetsRequest, GetAllDeploymentTargetsResponse>, ISpaceScoped
{
    protected GetAllDeploymentTargetsRequest()
    {
    }

    public GetAllDeploymentTargetsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Optional]
    public string[] Ids { get; set; } = [];

    [Optional]
    public string? Thumbprint { get; set; }
}
