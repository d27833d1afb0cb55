using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Resources;

/// <summary>
/// A user role given to a team, as the API shows it: the team and role it joins, the space it
/// applies in (none for a system-wide one), the environments, project groups, projects and tenants
/// it is limited to (empty for no limit), and who changed it last.
/// </summary>
public class ScopedUserRoleResource : Resource
{
    public SpaceId? SpaceId { get; set; }

    public string TeamId { get; set; } = default!;

    public string UserRoleId { get; set; } = default!;

    public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();

    public ReferenceCollection ProjectGroupIds { get; set; } = new();

    public ReferenceCollection<ProjectId> ProjectIds { get; set; } = new();

    public ReferenceCollection<TenantId> TenantIds { get; set; } = new();

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
