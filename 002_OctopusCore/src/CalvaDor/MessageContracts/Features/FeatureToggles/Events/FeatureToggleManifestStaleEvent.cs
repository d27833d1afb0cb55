using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles.Events;

/// <summary>
/// The feature toggle manifest of a project no longer matches its toggles and must be sent again.
/// </summary>
[MessageContract]
public class FeatureToggleManifestStaleEvent : IEvent
{
    public FeatureToggleManifestStaleEvent(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public ProjectId ProjectId { get; }
}
