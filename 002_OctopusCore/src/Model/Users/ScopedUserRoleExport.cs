/*
 * Flat export model for ScopedUserRole, built by copying a role's values. The four scope
 * collections become reference collections through the shared converters in
 * ScopedUserRoleExportAndAuditPropertyConverters. The parameterless constructor marked
 * JsonConstructor lets Newtonsoft create an empty instance and then set the properties.
 */
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Users;

[IsExportModelFor(typeof(ScopedUserRole))]
public class ScopedUserRoleExport
{
    [JsonConstructor]
    public ScopedUserRoleExport() { }
    public ScopedUserRoleExport(ScopedUserRole input)
    {
        Id = input.Id;
        UserRoleId = input.UserRoleId;
        TeamId = input.TeamId;
        SpaceId = input.SpaceId;
        // The project group ids use the untyped ReferenceCollection, while projects, environments
        // and tenants use typed id collections.
        ProjectGroupIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjectGroups.Export(input.ProjectGroupsInScope);
        ProjectIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjects.Export(input.ProjectsInScope);
        EnvironmentIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedDeploymentEnvironments.Export(input.DeploymentEnvironmentsInScope);
        TenantIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedTenants.Export(input.TenantsInScope);
        LastModified = input.LastModified;
        // A null DataVersion stays null; otherwise ToArray turns it into a byte array.
        DataVersion = input.DataVersion != null ? input.DataVersion.ToArray() : default;
    }

    public string? Id { get; set; }
    /// <summary>
    /// Name just returns Id. When Id is unset, Name is null despite its non-nullable type.
    /// </summary>
    public string Name => this.Id!;
    public string? UserRoleId { get; set; }
    public string? TeamId { get; set; }
    public SpaceId? SpaceId { get; set; }
    public ReferenceCollection<ProjectId>? ProjectIds { get; set; }
    public ReferenceCollection<DeploymentEnvironmentId>? EnvironmentIds { get; set; }
    public ReferenceCollection<TenantId>? TenantIds { get; set; }
    public ReferenceCollection? ProjectGroupIds { get; set; }
    public DateTimeOffset LastModified { get; set; }
    public byte[]? DataVersion { get; set; }
}
