/*
 * Command to update an existing environment in a space, answered with ModifyEnvironmentResponse.
 * The constructor takes only the space id, environment id and name. Every other member is Optional
 * and keeps its default when not sent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class ModifyEnvironmentCommand : ICommand<ModifyEnvironmentCommand, ModifyEnvironmentResponse>, ISpaceScoped
{
    /// <summary>
    /// Defaults to an empty array, so it is not null unless a caller assigns null.
    /// </summary>
    [Optional]
    public ExtensionSettingsValues[] ExtensionSettings { get; set; } = Array.Empty<ExtensionSettingsValues>();

    protected ModifyEnvironmentCommand()
    {
    }
    
    public ModifyEnvironmentCommand(SpaceId spaceId, DeploymentEnvironmentId environmentId, string name)
    {
        SpaceId = spaceId;
        EnvironmentId = environmentId;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }

    [Optional]
    [Slug]
    public string? Slug { get; set; }

    /// <summary>
    /// Name must satisfy PathSegment and a MaxLength of 50. In the error message, {0} is filled
    /// with the member name and {1} with 50.
    /// </summary>
    [Required]
    [PathSegment]
    [MaxLength(50, ErrorMessage = "{0} must be less than {1} characters.")]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public TagCanonicalIdOrName[] EnvironmentTags { get; set; } = Array.Empty<TagCanonicalIdOrName>();

    /// <summary>
    /// A plain int, so an omitted SortOrder reads as 0, the same as an explicit 0.
    /// </summary>
    [Optional]
    public int SortOrder { get; set; }

    [Optional]
    public bool UseGuidedFailure { get; set; }

    [Optional]
    public bool AllowDynamicInfrastructure  { get; set; }
}
