using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// A channel of a project as the API returns it: its lifecycle (or, for an ephemeral environment
/// channel, the parent environment), its version, Git reference and Git resource rules, its tenant
/// tags and custom fields, and who changed it last.
/// </summary>
public class ChannelResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public ProjectId ProjectId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Slug { get; set; }

    public string? Description { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// One of <see cref="ChannelTypes"/>.
    /// </summary>
    public string Type { get; set; } = ChannelTypes.Lifecycle;

    public string? LifecycleId { get; set; }

    public DeploymentEnvironmentId? ParentEnvironmentId { get; set; }

    public string? EphemeralEnvironmentNameTemplate { get; set; }

    public bool? AutomaticEphemeralEnvironmentDeployments { get; set; }

    public List<ChannelVersionRuleResource> Rules { get; set; } = new();

    public List<string> GitReferenceRules { get; set; } = new();

    public List<ChannelGitResourceRuleResource> GitResourceRules { get; set; } = new();

    public List<ChannelCustomFieldDefinitionResource> CustomFieldDefinitions { get; set; } = new();

    public ReferenceCollection TenantTags { get; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
