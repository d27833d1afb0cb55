/*
 * Message contracts for requesting deployment previews of one release in a space for a list of
 * DeploymentPreviewRequest entries, answered with an array of DeploymentPreviewResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class GetReleaseDeploymentPreviewsRequest : IRequest<GetReleaseDeploymentPreviewsRequest, GetReleaseDeploymentPreviewsResponse>, ISpaceScoped
{
    /// <summary>
    ///     Retrieve release deployment preview for a given release Id
    /// </summary>
    public GetReleaseDeploymentPreviewsRequest(SpaceId spaceId, ReleaseId releaseId,
        List<DeploymentPreviewRequest> deploymentPreviews)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
        // Stores the caller's list reference as given, so later changes to that list show up in
        // the request.
        DeploymentPreviews = deploymentPreviews;
    }

    protected GetReleaseDeploymentPreviewsRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    [Required]
    public List<DeploymentPreviewRequest> DeploymentPreviews { get; set; } = null!;

    /// <summary>
    /// Optional and absent from the constructor; stays false unless set, and sits on the request as
    /// a whole rather than on each listed preview.
    /// </summary>
    [Optional]
    public bool IncludeDisabledSteps { get; set; }
}

[MessageContract]
public class GetReleaseDeploymentPreviewsResponse
{
    public GetReleaseDeploymentPreviewsResponse(DeploymentPreviewResource[] resources)
    {
        Resources = resources;
    }

    protected GetReleaseDeploymentPreviewsResponse()
    {
    }

    [Required]
    public DeploymentPreviewResource[] Resources { get; set; } = null!;
}
