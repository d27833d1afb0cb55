/*
 * Defines the command that rewrites a project's feature toggle and returns the updated
 * FeatureToggleResource. The toggle is picked by Id, while Name, Slug and the environment list
 * carry the new values.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Changes a feature toggle of a project, found by its id in the body. The environments given
/// replace every environment the toggle held.
/// </summary>
[MessageContract]
public class ModifyFeatureToggleCommand : ICommand<ModifyFeatureToggleCommand, FeatureToggleResource>, ISpaceScoped
{
    protected ModifyFeatureToggleCommand()
    {
    }

    /// <summary>
    /// Description and DefaultIsEnabled are not constructor parameters, so set them afterwards or
    /// they stay empty and false.
    /// </summary>
    public ModifyFeatureToggleCommand(SpaceId spaceId, ProjectId projectId, FeatureToggleId id, string name, string slug, ModifyFeatureToggleEnvironment[] environments)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Id = id;
        Name = name;
        Slug = slug;
        Environments = environments;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public FeatureToggleId Id { get; set; } = default!;

    [Required]
    public string Name { get; set; } = default!;

    [Required]
    public string Slug { get; set; } = default!;

    [Optional]
    public string Description { get; set; } = string.Empty;

    [Optional]
    public bool DefaultIsEnabled { get; set; }

    /// <summary>
    /// Defaults to an empty array, not null, so a command that never sets it sends no environments.
    /// By the summary above, that replaces every environment the toggle held with none.
    /// </summary>
    [Optional]
    public ModifyFeatureToggleEnvironment[] Environments { get; set; } = Array.Empty<ModifyFeatureToggleEnvironment>();
}
