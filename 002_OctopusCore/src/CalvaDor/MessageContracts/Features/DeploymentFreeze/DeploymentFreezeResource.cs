using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze;

/// <summary>
/// A deployment freeze as the API lists it: its window, the projects and environments (and tenant
/// scopes) it covers, and its recurrence when it repeats. Null scopes become empty.
/// </summary>
public class DeploymentFreezeResource : Resource<DeploymentFreezeId>
{
    protected DeploymentFreezeResource()
    {
    }

    public DeploymentFreezeResource(DeploymentFreezeId id,
        string name,
        DateTimeOffset start,
        DateTimeOffset end,
        Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScope)
    {
        Id = id;
        Name = name;
        Start = start;
        End = end;
        ProjectEnvironmentScope = projectEnvironmentScope ?? new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();
    }

    public string Name { get; set; } = default!;

    public DateTimeOffset Start { get; set; }

    public DateTimeOffset End { get; set; }

    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironmentScope { get; set; } = new();

    public ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironmentScope { get; set; } = new();

    public RecurringScheduleResource? RecurringSchedule { get; set; }

    public string? OwnerId { get; set; }

    public string? Description { get; set; }
}
