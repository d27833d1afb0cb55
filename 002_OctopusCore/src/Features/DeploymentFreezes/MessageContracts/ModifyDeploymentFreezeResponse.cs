/*
 * Carries the state of a deployment freeze after a modification, with the same fields as the
 * create response: identifier, name, time range, both scopes, recurring schedule, owner and
 * description. Only the public constructor can set the scopes, schedule, owner and description
 * from outside, since their setters are protected. Id, Name, Start and End remain publicly
 * settable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentFreezes.MessageContracts;

[MessageContract]
public class ModifyDeploymentFreezeResponse
{
    protected ModifyDeploymentFreezeResponse()
    {
    }

    public ModifyDeploymentFreezeResponse(DeploymentFreezeId id,
        string name,
        DateTimeOffset start,
        DateTimeOffset end,
        Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScope,
        ReferenceCollection<TenantProjectEnvironment> tenantProjectEnvironmentScope,
        RecurringScheduleResource recurringSchedule,
        string ownerId,
        string description)
    {
        Id = id;
        Name = name;
        Start = start;
        End = end;
        // Both scope arguments are stored without a null check, so passing null leaves the
        // property null instead of the empty collection from its initializer.
        ProjectEnvironmentScope = projectEnvironmentScope;
        TenantProjectEnvironmentScope = tenantProjectEnvironmentScope;
        RecurringSchedule = recurringSchedule;
        OwnerId = ownerId;
        Description = description;
    }

    [Required]
    public DeploymentFreezeId Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Required]
    public DateTimeOffset Start { get; set; }

    [Required]
    public DateTimeOffset End { get; set; }

    [Optional]
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironmentScope { get; protected set; } = new();
        
    [Optional]
    public ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironmentScope { get; protected set; } = new();

    [Optional]
    public RecurringScheduleResource RecurringSchedule { get; protected set; }

    [Optional]
    [SwaggerIgnore]
    public string OwnerId { get; protected set; }

    [Optional]
    public string Description { get; protected set; }
}
