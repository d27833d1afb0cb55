using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Creates a channel on a project: name, optional slug, description, default flag, type (see <see cref="ChannelTypes"/>; none means a lifecycle channel),
/// lifecycle (or, for an ephemeral channel, its parent environment), tenant tags and rules.
/// </summary>
[MessageContract]
public class CreateChannelCommand : ICommand<CreateChannelCommand, CreateChannelResponse>, ISpaceScoped
{
    protected CreateChannelCommand()
    {
    }

    public CreateChannelCommand(SpaceId spaceId, ProjectId projectId, string name)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Name = name;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public string Name { get; set; } = null!;

    [Optional]
    public string? Slug { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public bool? IsDefault { get; set; }

    [Optional]
    public string? Type { get; set; }

    [Optional]
    public LifecycleIdOrName? LifecycleId { get; set; }

    [Optional]
    public DeploymentEnvironmentId? ParentEnvironmentId { get; set; }

    [Optional]
    public string? EphemeralEnvironmentNameTemplate { get; set; }

    [Optional]
    public bool? AutomaticEphemeralEnvironmentDeployments { get; set; }

    /// <summary>
    /// Tenant tags by canonical name.
    /// </summary>
    [Optional]
    public List<string>? TenantTags { get; set; }

    [Optional]
    public List<ChannelVersionRuleResource>? Rules { get; set; }

    [Optional]
    public List<string>? GitReferenceRules { get; set; }

    [Optional]
    public List<ChannelGitResourceRuleResource>? GitResourceRules { get; set; }

    [Optional]
    public List<ChannelCustomFieldDefinitionResource>? CustomFieldDefinitions { get; set; }
}
