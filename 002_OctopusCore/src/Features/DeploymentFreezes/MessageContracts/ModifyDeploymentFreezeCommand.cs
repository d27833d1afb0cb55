/*
 * Carries a system-scoped request to change a deployment freeze, and its data annotations give the
 * validation rules. The constructor sets the id, the name, the period and the two scopes. The
 * recurring schedule and the description are set afterwards through their properties.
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

/// <summary>
/// Replaces the name, period, scopes and recurring schedule of the freeze with the given id; a
/// null description keeps the stored one and a null schedule makes the freeze a one-off.
/// </summary>
[MessageContract]
public class ModifyDeploymentFreezeCommand : ICommand<ModifyDeploymentFreezeCommand, ModifyDeploymentFreezeResponse>, ISystemScoped
{
    protected ModifyDeploymentFreezeCommand()
    {
    }

    public ModifyDeploymentFreezeCommand(DeploymentFreezeId id, string name, DateTimeOffset start, DateTimeOffset end,
        Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScope, ReferenceCollection<TenantProjectEnvironment> tenantProjectEnvironmentScope)
    {
        Id = id;
        Name = name;
        Start = start;
        End = end;
        // A null scope passed in becomes an empty collection, so neither scope is null once this
        // constructor has run.
        ProjectEnvironmentScope = projectEnvironmentScope ?? new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();
        TenantProjectEnvironmentScope = tenantProjectEnvironmentScope ?? new ReferenceCollection<TenantProjectEnvironment>();
    }

    [Required]
    public DeploymentFreezeId Id { get; set; } = default!;

    /// <summary>
    /// The name must be 1 to 200 characters long. For example, a 201-character name fails with the
    /// message "Name must be less than 200 characters."
    /// </summary>
    [Required(ErrorMessage = "Please provide a display name.")]
    [MinLength(1)]
    [MaxLength(200, ErrorMessage = "{0} must be less than {1} characters.")]
    public string Name { get; set; } = default!;

    [Required(ErrorMessage = "Please provide a start time.")]
    public DateTimeOffset Start { get; set; }

    [Required(ErrorMessage = "Please provide an end time.")]
    public DateTimeOffset End { get; set; }

    /// <summary>
    /// Maps each project to the environments the freeze covers for it. The initializer gives an
    /// empty map when the protected constructor is used.
    /// </summary>
    [Optional]
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironmentScope { get; set; } = new();

    [Optional]
    [SwaggerIgnore]
    public ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironmentScope { get; set; } = new();

    [Optional]
    [SwaggerIgnore]
    public RecurringScheduleResource? RecurringSchedule { get; set; }

    [Optional]
    public string? Description { get; set; }
}
