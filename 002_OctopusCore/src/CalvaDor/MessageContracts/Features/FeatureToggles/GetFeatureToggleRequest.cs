/*
 * Defines a space-scoped request that reads one feature toggle, found by project and slug rather
 * than by id. The answer comes back as a FeatureToggleResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Gets one feature toggle of a project by its slug.
/// </summary>
[MessageContract]
public class GetFeatureToggleRequest : IRequest<GetFeatureToggleRequest, FeatureToggleResource>, ISpaceScoped
{
    /// <summary>
    /// Leaves every property at its default; callers use the public constructor, which sets all
    /// three.
    /// </summary>
    protected GetFeatureToggleRequest()
    {
    }

    public GetFeatureToggleRequest(SpaceId spaceId, ProjectId projectId, string slug)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Slug = slug;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public string Slug { get; set; } = default!;
}
