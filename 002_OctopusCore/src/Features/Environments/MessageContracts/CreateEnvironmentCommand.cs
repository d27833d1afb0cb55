/*
 * Carries the data for creating one environment in a space and is answered by
 * CreateEnvironmentResponse. Callers build it with the space and name, then set the optional
 * fields; ISpaceScoped ties it to SpaceId.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class CreateEnvironmentCommand : ICommand<CreateEnvironmentCommand, CreateEnvironmentResponse>, ISpaceScoped
{
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as no entries rather than null;
    /// EnvironmentTags below follows the same rule.
    /// </summary>
    [Optional]
    public ExtensionSettingsValues[] ExtensionSettings { get; set; } = Array.Empty<ExtensionSettingsValues>();

    [Optional]
    public TagCanonicalIdOrName[] EnvironmentTags { get; set; } = Array.Empty<TagCanonicalIdOrName>();

    protected CreateEnvironmentCommand()
    {
    }

    /// <summary>
    /// Sets only the two required values; every other property keeps its initializer or its type
    /// default.
    /// </summary>
    public CreateEnvironmentCommand(SpaceId spaceId, string name)
    {
        SpaceId = spaceId;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    [PathSegment]
    [MaxLength(50, ErrorMessage = $"{{0}} must be less than {{1}} characters.")]
    public string Name { get; set; }

    [Optional]
    [Slug]
    public string Slug { get; set; }

    [Optional]
    public string Description { get; set; }

    /// <summary>
    /// Nullable, so leaving it unset is distinct from an explicit order of zero.
    /// </summary>
    [Optional]
    public int? SortOrder { get; set; }

    [Optional]
    public bool UseGuidedFailure { get; set; } = false;

    [Optional]
    public bool AllowDynamicInfrastructure { get; set; } = false;
}
