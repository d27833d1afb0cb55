/*
 * Message contracts for requesting, within one space, a deployment preview of a release to a
 * single environment, answered with one DeploymentPreviewResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class GetReleaseDeploymentPreviewRequest : IRequest<GetReleaseDeploymentPreviewRequest, GetReleaseDeploymentPreviewResponse>, ISpaceScoped
{
    /// <summary>
    ///     Retrieve release deployment preview for a given release Id
    /// </summary>
    public GetReleaseDeploymentPreviewRequest(SpaceId spaceId, ReleaseId releaseId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
        EnvironmentId = environmentId;
    }

    protected GetReleaseDeploymentPreviewRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;

    /// <summary>
    /// Optional and not set by the public constructor, which takes only space, release and
    /// environment, so it keeps its null! default unless a caller assigns it.
    /// </summary>
    [Optional]
    public TenantId TenantId { get; set; } = null!;

    /// <summary>
    /// Also optional and outside the constructor; stays false unless set.
    /// </summary>
    [Optional]
    public bool IncludeDisabledSteps { get; set; }
}

[MessageContract]
public class GetReleaseDeploymentPreviewResponse
{
    public GetReleaseDeploymentPreviewResponse(DeploymentPreviewResource resource)
    {
        Resource = resource;
    }

    protected GetReleaseDeploymentPreviewResponse()
    {
    }

    /// <summary>
    /// The response holds exactly one preview, unlike the plural previews contract, which returns
    /// an array.
    /// </summary>
    [Required]
    public DeploymentPreviewResource Resource { get; set; } = null!;
}
