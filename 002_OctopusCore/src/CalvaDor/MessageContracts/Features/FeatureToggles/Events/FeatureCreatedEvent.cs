/*
 * Event naming the space, the project and the new feature toggle's id; all three are get-only, set
 * once by the only constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles.Events;

/// <summary>
/// A feature toggle was created in a project.
/// </summary>
[MessageContract]
public class FeatureCreatedEvent : IEvent
{
    /// <summary>
    /// Takes the toggle id before the project id.
    /// </summary>
    public FeatureCreatedEvent(SpaceId spaceId, FeatureToggleId id, ProjectId projectId)
    {
        SpaceId = spaceId;
        Id = id;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public FeatureToggleId Id { get; }

    [Required]
    public ProjectId ProjectId { get; }
}
