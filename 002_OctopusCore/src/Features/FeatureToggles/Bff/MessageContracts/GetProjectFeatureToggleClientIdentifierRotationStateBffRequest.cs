/*
 * Request contract naming the space and project whose feature toggle client identifier rotation
 * state is wanted.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;

[MessageContract]
public class GetProjectFeatureToggleClientIdentifierRotationStateBffRequest : IRequest<GetProjectFeatureToggleClientIdentifierRotationStateBffRequest, GetProjectFeatureToggleClientIdentifierRotationStateBffResponse>
{
    /// <summary>
    /// Leaves both IDs null; only the public constructor sets them.
    /// </summary>
    protected GetProjectFeatureToggleClientIdentifierRotationStateBffRequest()
    {
    }

    public GetProjectFeatureToggleClientIdentifierRotationStateBffRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    /// <summary>
    /// Sent with the request, but the handler here looks the project up by ProjectId alone.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public ProjectId ProjectId { get; set; }
}
