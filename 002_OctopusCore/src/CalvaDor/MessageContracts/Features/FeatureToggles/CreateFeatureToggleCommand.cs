using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Creates a feature toggle in a project, with its rollout in each environment given. The slug is
/// derived from the name.
/// </summary>
[MessageContract]
public class CreateFeatureToggleCommand : ICommand<CreateFeatureToggleCommand, FeatureToggleResource>, ISpaceScoped
{
    protected CreateFeatureToggleCommand()
    {
    }

    public CreateFeatureToggleCommand(SpaceId spaceId, ProjectId projectId, string name, CreateFeatureToggleEnvironment[] environments)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Name = name;
        Environments = environments;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public string Name { get; set; } = default!;

    [Optional]
    public string Description { get; set; } = string.Empty;

    [Optional]
    public CreateFeatureToggleEnvironment[] Environments { get; set; } = Array.Empty<CreateFeatureToggleEnvironment>();
}
