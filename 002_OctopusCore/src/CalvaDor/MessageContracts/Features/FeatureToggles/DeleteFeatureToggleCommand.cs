/*
 * Space-scoped command naming a feature toggle by space, project and id; its reply,
 * DeleteFeatureToggleResponse, is declared after it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Deletes one feature toggle of a project.
/// </summary>
[MessageContract]
public class DeleteFeatureToggleCommand : ICommand<DeleteFeatureToggleCommand, DeleteFeatureToggleResponse>, ISpaceScoped
{
    protected DeleteFeatureToggleCommand()
    {
    }

    /// <summary>
    /// Order is space, project, toggle id, whereas the feature toggle events take the toggle id
    /// before the project id.
    /// </summary>
    public DeleteFeatureToggleCommand(SpaceId spaceId, ProjectId projectId, FeatureToggleId id)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public FeatureToggleId Id { get; set; } = default!;
}

/// <summary>
/// Empty reply type: it carries no data back.
/// </summary>
[MessageContract]
public class DeleteFeatureToggleResponse
{
}
