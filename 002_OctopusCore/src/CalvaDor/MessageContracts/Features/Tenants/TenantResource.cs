using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// A tenant as the API returns it: the environments of each project it is connected to, its tags
/// (by canonical name), its icon, the tenant it was cloned from, and who changed it last.
/// </summary>
public class TenantResource : Resource
{
    public SpaceId SpaceId { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Slug { get; set; }

    public string? Description { get; set; }

    public bool IsDisabled { get; set; }

    public string? ClonedFromTenantId { get; set; }

    public IDictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironments { get; set; } = new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();

    public ReferenceCollection TenantTags { get; } = new();

    public IconResource? Icon { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
