/*
 * Carries the result of creating a deployment freeze back to the caller: the new freeze's
 * identifier with its name, time range, scopes, recurring schedule, owner and description.
 * CreateDeploymentFreezeCommand names this type as its response. All values arrive through the
 * public constructor. The scope, schedule, owner and description setters are protected, so outside
 * code cannot change them after construction, while Id, Name, Start and End stay publicly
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
public class CreateDeploymentFreezeResponse
{
    protected CreateDeploymentFreezeResponse()
    {
    }

    public CreateDeploymentFreezeResponse(DeploymentFreezeId id,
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
        Description = description;
        Start = start;
        End = end;
        // Unlike the command, this constructor has no null check, so a null argument replaces the
        // empty collection from the property initializer and a reader of either scope must allow
        // for null.
        ProjectEnvironmentScope = projectEnvironmentScope;
        TenantProjectEnvironmentScope = tenantProjectEnvironmentScope;
        RecurringSchedule = recurringSchedule;
        OwnerId = ownerId;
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
