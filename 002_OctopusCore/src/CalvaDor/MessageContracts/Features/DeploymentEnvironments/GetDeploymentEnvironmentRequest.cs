/*
 * Space-scoped request message naming one environment, answered by
 * GetDeploymentEnvironmentResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// Reads one static environment of a space by its id.
/// </summary>
[MessageContract]
public class GetDeploymentEnvironmentRequest : IRequest<GetDeploymentEnvironmentRequest, GetDeploymentEnvironmentResponse>, ISpaceScoped
{
    protected GetDeploymentEnvironmentRequest()
    {
    }

    /// <summary>
    /// Both ids are required: the space id scopes the request and the environment id names the
    /// environment.
    /// </summary>
    public GetDeploymentEnvironmentRequest(SpaceId spaceId, DeploymentEnvironmentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public DeploymentEnvironmentId Id { get; set; } = default!;
}
