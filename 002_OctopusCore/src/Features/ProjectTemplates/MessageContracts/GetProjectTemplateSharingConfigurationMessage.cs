/*
 * Defines the request for a project template's sharing settings, looked up by string slug, and a
 * response that reports which spaces the template is shared with.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetProjectTemplateSharingConfigurationRequest : IRequest<GetProjectTemplateSharingConfigurationRequest, GetProjectTemplateSharingConfigurationResponse>, ISystemScoped
{
    protected GetProjectTemplateSharingConfigurationRequest()
    {
    }

    public GetProjectTemplateSharingConfigurationRequest(string slug)
    {
        Slug = slug;
    }

    [Required]
    public string Slug { get; set; }
}

[MessageContract]
public class GetProjectTemplateSharingConfigurationResponse
{
    /// <summary>
    /// Holds two separate pieces of sharing state: an explicit list of space IDs and a flag for
    /// sharing to all spaces. The constructor stores both as given and does not reconcile them.
    /// </summary>
    public GetProjectTemplateSharingConfigurationResponse(SpaceId[] individuallySharedSpaceIds, bool sharedToAllSpaces)
    {
        IndividuallySharedSpaceIds = individuallySharedSpaceIds;
        SharedToAllSpaces = sharedToAllSpaces;
    }

    [Required]
    public SpaceId[] IndividuallySharedSpaceIds { get; set; }

    [Required]
    public bool SharedToAllSpaces { get; set; }
}
