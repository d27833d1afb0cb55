/*
 * Describes the full dashboard filter a user wants in one space. It is handled by
 * ModifyDashboardConfigurationCommandHandler and answered with
 * ModifyDashboardConfigurationResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.DashboardConfiguration.MessageContracts;

[MessageContract]
public class ModifyDashboardConfigurationCommand : ICommand<ModifyDashboardConfigurationCommand, ModifyDashboardConfigurationResponse>, ISpaceScoped
{
    /// <summary>
    /// The id collections start empty, and the handler replaces the stored ones wholesale, so
    /// leaving one out clears that filter rather than keeping it.
    /// </summary>
    [Optional]
    public ReferenceCollection IncludedProjectGroupIds { get; set; } = new();

    [Optional]
    public ReferenceCollection<ProjectId> IncludedProjectIds { get; set; } = new();

    [Optional]
    public ReferenceCollection<DeploymentEnvironmentId> IncludedEnvironmentIds { get; set; } = new();

    [Optional]
    public ReferenceCollection<TenantId> IncludedTenantIds { get; set; } = new();

    /// <summary>
    /// Tag collections hold canonical tag names, which the handler turns into tag ids. They are
    /// nullable: null leaves an existing configuration's tags untouched, while an empty collection
    /// clears them.
    /// </summary>
    [Optional]
    public ReferenceCollection? IncludedTenantTags { get; set; } = new();

    [Optional] 
    public ReferenceCollection? IncludedProjectTags { get; set; } = new();

    [Optional]
    public ReferenceCollection? IncludedEnvironmentTags { get; set; } = new();

    protected ModifyDashboardConfigurationCommand()
    {
    }

    public ModifyDashboardConfigurationCommand(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Passed as is to ChangeProjectLimit, null included.
    /// </summary>
    [Optional]
    public int? ProjectLimit { get; set; }
}
