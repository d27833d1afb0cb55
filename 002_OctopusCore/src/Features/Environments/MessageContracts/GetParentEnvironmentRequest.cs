/*
 * Names one parent environment to fetch, by space id and environment id, and is answered with
 * GetParentEnvironmentResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetParentEnvironmentRequest : IRequest<GetParentEnvironmentRequest,
    GetParentEnvironmentResponse>, ISpaceScoped
{
    protected GetParentEnvironmentRequest()
    {
    }
    
    /// <summary>
    /// Sets both Required members; the protected constructor leaves them at their defaults.
    /// </summary>
    public GetParentEnvironmentRequest(SpaceId spaceId, DeploymentEnvironmentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public DeploymentEnvironmentId Id { get; set; }
}
