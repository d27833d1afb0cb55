using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.DeploymentEnvironments;

/// <summary>
/// An environment as the API returns it: its name and place in the order, its tags, how it
/// fails, and the settings its extensions keep on it.
/// </summary>
public class EnvironmentResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Slug { get; set; }

    public string Description { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool UseGuidedFailure { get; set; }

    public bool AllowDynamicInfrastructure { get; set; }

    public List<string> EnvironmentTags { get; set; } = new();

    public List<ExtensionSettingsValues> ExtensionSettings { get; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
