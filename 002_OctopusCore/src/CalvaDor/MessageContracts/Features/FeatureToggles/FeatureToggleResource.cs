using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// A feature toggle of a project as the API returns it, with one entry per environment it is
/// configured for. The description is set after construction.
/// </summary>
public class FeatureToggleResource : Resource<FeatureToggleId>
{
    public FeatureToggleResource(FeatureToggleId id,
                                 SpaceId spaceId,
                                 ProjectId projectId,
                                 string name,
                                 string slug,
                                 bool defaultIsEnabled,
                                 FeatureToggleEnvironmentResource[] environments)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        Name = name;
        Slug = slug;
        DefaultIsEnabled = defaultIsEnabled;
        Environments = environments;
    }

    public SpaceId SpaceId { get; set; }
    public ProjectId ProjectId { get; set; }
    public string Name { get; set; }
    public string Slug { get; set; }
    public string? Description { get; set; }
    public bool DefaultIsEnabled { get; set; }
    public FeatureToggleEnvironmentResource[] Environments { get; set; }
}
