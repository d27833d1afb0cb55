/*
 * Space-scoped request naming one deployment by its id, answered by GetDeploymentByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Deployments;

/// <summary>
/// Reads one deployment of a space by its id.
/// </summary>
[MessageContract]
public class GetDeploymentByIdRequest : IRequest<GetDeploymentByIdRequest, GetDeploymentByIdResponse>, ISpaceScoped
{
    /// <summary>
    /// For deserializers; both required ids stay unset until filled, so build one through the
    /// public constructor.
    /// </summary>
    protected GetDeploymentByIdRequest()
    {
    }

    public GetDeploymentByIdRequest(SpaceId spaceId, DeploymentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public DeploymentId Id { get; set; } = default!;
}
