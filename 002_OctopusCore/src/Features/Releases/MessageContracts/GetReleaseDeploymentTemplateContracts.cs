/*
 * Message contracts for fetching, within one space, the deployment template of a release, answered
 * with a single DeploymentTemplateResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class GetReleaseDeploymentTemplateRequest : IRequest<GetReleaseDeploymentTemplateRequest, GetReleaseDeploymentTemplateResponse>, ISpaceScoped
{
    /// <summary>
    ///     Retrieving the deployment template for a given release
    /// </summary>
    public GetReleaseDeploymentTemplateRequest(SpaceId spaceId, ReleaseId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    /// <summary>
    /// Leaves SpaceId and Id at their null! defaults until they are set.
    /// </summary>
    protected GetReleaseDeploymentTemplateRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// The release id is exposed as Id, not ReleaseId, so code reading this request must use that
    /// name.
    /// </summary>
    [Required]
    public ReleaseId Id { get; set; } = null!;
}

[MessageContract]
public class GetReleaseDeploymentTemplateResponse
{
    public GetReleaseDeploymentTemplateResponse(DeploymentTemplateResource resource)
    {
        Resource = resource;
    }

    protected GetReleaseDeploymentTemplateResponse()
    {
    }

    [Required]
    public DeploymentTemplateResource Resource { get; set; } = null!;
}
