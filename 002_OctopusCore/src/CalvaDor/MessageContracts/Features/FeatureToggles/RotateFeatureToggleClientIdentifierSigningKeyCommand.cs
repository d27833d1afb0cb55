using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Starts the rotation of the key a project signs its feature toggle client identifiers with, or,
/// with CompleteRotation set, completes a rotation already started.
/// </summary>
[MessageContract]
public class RotateFeatureToggleClientIdentifierSigningKeyCommand : ICommand<RotateFeatureToggleClientIdentifierSigningKeyCommand, RotateFeatureToggleClientIdentifierSigningKeyResponse>, ISpaceScoped
{
    protected RotateFeatureToggleClientIdentifierSigningKeyCommand()
    {
    }

    public RotateFeatureToggleClientIdentifierSigningKeyCommand(SpaceId spaceId, ProjectId projectId, bool completeRotation)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        CompleteRotation = completeRotation;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Optional]
    public bool CompleteRotation { get; set; }
}

[MessageContract]
public class RotateFeatureToggleClientIdentifierSigningKeyResponse
{
}
