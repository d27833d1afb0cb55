/*
 * Defines the message that creates a deployment freeze: a name, a start and end time, optional
 * project-environment and tenant-project-environment scopes, and an optional recurring schedule,
 * owner and description. Through ICommand it names CreateDeploymentFreezeResponse as its reply
 * type. Outside code builds it through the public constructor, which fills the name, times and
 * both scopes. The remaining optional values are set afterwards through their public setters.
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
public class CreateDeploymentFreezeCommand : ICommand<CreateDeploymentFreezeCommand, CreateDeploymentFreezeResponse>, ISystemScoped
{
    protected CreateDeploymentFreezeCommand()
    {
    }

    /// <summary>
    /// Null scope arguments become empty collections, so ProjectEnvironmentScope and
    /// TenantProjectEnvironmentScope are non-null right after construction even when a caller
    /// passes null.
    /// </summary>
    public CreateDeploymentFreezeCommand(string name, DateTimeOffset start, DateTimeOffset end,
        Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScope, ReferenceCollection<TenantProjectEnvironment> tenantProjectEnvironmentScope)
    {
        Name = name;
        Start = start;
        End = end;
        ProjectEnvironmentScope = projectEnvironmentScope ?? new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();
        TenantProjectEnvironmentScope = tenantProjectEnvironmentScope ?? new ReferenceCollection<TenantProjectEnvironment>();
    }

    /// <summary>
    /// DataAnnotations fills {0} with the member name and {1} with 200, so an overlong value
    /// reports "Name must be less than 200 characters."
    /// </summary>
    [Required(ErrorMessage = "Please provide a display name.")]
    [MinLength(1)]
    [MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
    public string Name { get; set; }

    [Required(ErrorMessage = "Please provide a start time.")]
    public DateTimeOffset Start { get; set; }

    [Required(ErrorMessage = "Please provide an end time.")]
    public DateTimeOffset End { get; set; }

    [Optional]
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironmentScope { get; set; } = new();
        
    [Optional]
    [SwaggerIgnore]
    public ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironmentScope { get; set; } = new();

    [Optional]
    [SwaggerIgnore]
    public RecurringScheduleResource RecurringSchedule { get; set; }
        
    [Optional]
    [SwaggerIgnore]
    public string OwnerId { get; set; }

    [Optional]
    public string Description { get; set; }
}
