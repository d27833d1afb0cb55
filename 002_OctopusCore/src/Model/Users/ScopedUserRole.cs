/*
 * Models a persisted assignment of a user role to a team, either for the whole installation (no
 * space) or within one space, narrowed by optional sets of projects, project groups, deployment
 * environments and tenants. Each scope set is held as a read-only hash set of small value records
 * and is rebuilt wholesale from a sequence of ids, never edited in place. Export and import pass
 * the scope sets through the shared converter classes, and ScopedUserRoleAudit uses the same
 * converters to flatten the role into id collections for audit records.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Teams;
using Octopus.Core.Model.Environments;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users
{
    // CanBeInSystemPartition is to support migrating data from preSpaceUserRoleV1 to preSpaceUserRoleV2
    [CanBeInSystemPartition]
    [GenerateIExportable]
    [GenerateIAuditable]
    [SplitQuery]
    public partial class ScopedUserRole : Aggregate, ICanChangeSpace,  ICanBeFullTableCached<string>, IDocument, IExportable<ScopedUserRole, ScopedUserRoleExport>, IAuditable<ScopedUserRoleAudit>
    {
        /// <summary>
        /// Fixed document ids for built-in role assignments; being static readonly rather than
        /// const, their values are read at run time instead of being copied into callers at compile
        /// time.
        /// </summary>
        public static readonly string OctopusAdministratorsSystem = "scopeduserroles-administrators-system"; // make sure to update this in the FeatureMetaData `MigrateScopedUserRolesFromSystemToSpacesRelease.cs`
        public static readonly string OctopusManagersSystem = "scopeduserroles-managers-system"; // make sure to update this in the FeatureMetaData `MigrateScopedUserRolesFromSystemToSpacesRelease.cs`
        public static readonly string OctopusManagersDefault = "scopeduserroles-managers-default";
        public static readonly string OctopusAdministratorsDefault = "scopeduserroles-administrators-default";
        public static readonly string OctopusSpaceManagersDefault = "scopeduserroles-spacemanagers-default";

        /// <summary>
        /// Deserialization entry point, taking the team id as a raw string. All four scope sets
        /// start empty here, so a role built through any public constructor has non-null sets even
        /// when no scope is given.
        /// </summary>
        [JsonConstructor]
        ScopedUserRole(string id, SpaceId spaceId, string userRoleId, string teamId)
        {
            Id = id;
            SpaceId = spaceId;
            UserRoleId = userRoleId;
            TeamId = teamId;

            ProjectsInScope = new HashSet<ScopedUserRoleProject>();
            ProjectGroupsInScope = new HashSet<ScopedUserRoleProjectGroup>();
            DeploymentEnvironmentsInScope = new HashSet<ScopedUserRoleDeploymentEnvironment>();
            TenantsInScope = new HashSet<ScopedUserRoleTenant>();
        }

        /// <summary>
        /// Unwraps the typed team id to its string value and leaves every scope set empty, meaning
        /// the role is unrestricted by project, group, environment or tenant.
        /// </summary>
        public ScopedUserRole(string id, SpaceId spaceId, string userRoleId, TeamId teamId)
            : this(id, spaceId, userRoleId, teamId.Value)
        {
        }

        /// <summary>
        /// Chains to the empty-set constructor and then replaces each set. Because the element
        /// records compare by value, repeated ids collapse: projects [P1, P1, P2] produce a set of
        /// two entries. Project group ids are stored as their raw string value, unlike the other
        /// three kinds.
        /// </summary>
        public ScopedUserRole(string id, SpaceId spaceId, string userRoleId, TeamId teamId, IEnumerable<ProjectId> projects, IEnumerable<ProjectGroupId> projectGroups, IEnumerable<DeploymentEnvironmentId> deploymentEnvironments, IEnumerable<TenantId> tenants)
            : this(id, spaceId, userRoleId, teamId)
        {
            ProjectsInScope = projects.Select(p => new ScopedUserRoleProject(p)).ToHashSet();
            ProjectGroupsInScope = projectGroups.Select(p => new ScopedUserRoleProjectGroup(p.Value)).ToHashSet();
            DeploymentEnvironmentsInScope = deploymentEnvironments.Select(e => new ScopedUserRoleDeploymentEnvironment(e)).ToHashSet();
            TenantsInScope = tenants.Select(t => new ScopedUserRoleTenant(t)).ToHashSet();
        }

        public string Id { get; private set; }

        /// <summary>
        /// Name is just the id, so the audit snapshot records the same value under both Id and
        /// Name.
        /// </summary>
        public string Name => Id;

        [AuditRelated]
        public string UserRoleId { get; private set;}

        [AuditRelated]
        public string TeamId {get; private set;}

        /// <summary>
        /// A null SpaceId marks a role that belongs to no space; IsSpaceScoped below reports
        /// exactly this.
        /// </summary>
        public SpaceId? SpaceId { get; private set; }

        public bool IsSpaceScoped()
        {
            return SpaceId is not null;
        }
        
        /// <summary>
        /// The export and audit attributes publish this set under the name ProjectGroupIds,
        /// converted by the matching AssociatedProjectGroups converter; the three sets below follow
        /// the same pattern.
        /// </summary>
        [ExportableProperty(ExportPropertyName = "ProjectGroupIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjectGroups))]
        [AuditableProperty(AuditPropertyName = "ProjectGroupIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjectGroups))]
        public IReadOnlySet<ScopedUserRoleProjectGroup> ProjectGroupsInScope { get; private set; }

        [ExportableProperty(ExportPropertyName = "ProjectIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjects))]
        [AuditableProperty(AuditPropertyName = "ProjectIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjects))]
        public IReadOnlySet<ScopedUserRoleProject> ProjectsInScope { get; private set;}

        [ExportableProperty(ExportPropertyName = "EnvironmentIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedDeploymentEnvironments))]
        [AuditableProperty(AuditPropertyName = "EnvironmentIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedDeploymentEnvironments))]
        public IReadOnlySet<ScopedUserRoleDeploymentEnvironment> DeploymentEnvironmentsInScope { get; private set;}

        [ExportableProperty(ExportPropertyName = "TenantIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedTenants))]
        [AuditableProperty(AuditPropertyName = "TenantIds", ConverterType = typeof(ScopedUserRoleExportAndAuditPropertyConverters.AssociatedTenants))]
        public IReadOnlySet<ScopedUserRoleTenant> TenantsInScope { get; private set;}

        /// <summary>
        /// Moves the role into the given space; the parameter type is the non-nullable SpaceId,
        /// unlike the property.
        /// </summary>
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        
        public void ChangeUserRole(string userRoleId)
        {
            UserRoleId = userRoleId;
        }
        
        /// <summary>
        /// Stores only the string value of the typed id, matching how the constructors keep TeamId.
        /// </summary>
        public void ChangeTeam(TeamId teamId)
        {
            TeamId = teamId.Value;
        }

        /// <summary>
        /// Replaces the whole set rather than merging; passing an empty sequence removes every
        /// project group from the scope. Duplicate ids collapse as in the constructor.
        /// </summary>
        public void ChangeProjectGroupsInScope(IEnumerable<ProjectGroupId> projectGroups)
        {
            ProjectGroupsInScope = projectGroups.Select(p => new ScopedUserRoleProjectGroup(p.Value)).ToHashSet();
        }
        
        /// <summary>
        /// Same replace-not-merge rule as the project group setter, for projects.
        /// </summary>
        public void ChangeProjectsInScope(IEnumerable<ProjectId> projects)
        {
            ProjectsInScope = projects.Select(p => new ScopedUserRoleProject(p)).ToHashSet();
        }
        
        /// <summary>
        /// Same replace-not-merge rule, for deployment environments.
        /// </summary>
        public void ChangeDeploymentEnvironmentsInScope(IEnumerable<DeploymentEnvironmentId> deploymentEnvironments)
        {
            DeploymentEnvironmentsInScope = deploymentEnvironments.Select(e => new ScopedUserRoleDeploymentEnvironment(e)).ToHashSet();
        }
        
        /// <summary>
        /// Same replace-not-merge rule, for tenants.
        /// </summary>
        public void ChangeTenantsInScope(IEnumerable<TenantId> tenants)
        {
            TenantsInScope = tenants.Select(t => new ScopedUserRoleTenant(t)).ToHashSet();
        }

        // Backward compat for Audit migration. Refer to `MigrateProjectAndEnvironmentsIdsToProjectAndDeploymentEnvironmentIdsInV5Migration`
        [AuditRelatedCollection]
        IEnumerable<ProjectId> ProjectIds => ProjectsInScope.Select(p => p.ProjectId);
        
        // Backward compat for Audit migration. Refer to `MigrateProjectAndEnvironmentsIdsToProjectAndDeploymentEnvironmentIdsInV5Migration`
        [AuditRelatedCollection]
        IEnumerable<DeploymentEnvironmentId> EnvironmentIds => DeploymentEnvironmentsInScope.Select(e => e.DeploymentEnvironmentId);
        
        // Backward compat for Audit migration. Refer to `MigrateScopedUserRolesFromSystemToSpacesRelease.cs`
        [AuditRelatedCollection]
        IEnumerable<TenantId> TenantIds => TenantsInScope.Select(e => e.TenantId);
        
        // Backward compat for Audit migration. Refer to `MigrateScopedUserRolesFromSystemToSpacesRelease.cs`
        [AuditRelatedCollection]
        IEnumerable<string> ProjectGroupIds => ProjectGroupsInScope.Select(e => e.ProjectGroupId);

        /// <summary>
        /// Builds a fresh snapshot each call; later changes to this role do not alter the scalar
        /// values already copied into it.
        /// </summary>
        public ScopedUserRoleAudit Audit()
        {
            return new ScopedUserRoleAudit(this);
        }

        /// <summary>
        /// Import path, separate from the JSON constructor: each exported id collection is turned
        /// back into a scope set by the converter named for it on the matching property, and
        /// LastModified is carried over from the export instead of being left unset.
        /// </summary>
        ScopedUserRole(ScopedUserRoleExport input)
        {
            Id = input.Id;
            UserRoleId = input.UserRoleId;
            TeamId = input.TeamId;
            SpaceId = input.SpaceId;
            ProjectsInScope = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjects.Import(input.ProjectIds);
            DeploymentEnvironmentsInScope = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedDeploymentEnvironments.Import(input.EnvironmentIds);
            TenantsInScope = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedTenants.Import(input.TenantIds);
            ProjectGroupsInScope = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjectGroups.Import(input.ProjectGroupIds);
            LastModified = input.LastModified;
        }
        
        /// <summary>
        /// Static factory so callers can rebuild a role from its export form while the constructor
        /// stays private.
        /// </summary>
        public static ScopedUserRole Import(ScopedUserRoleExport other)
        {
            return new ScopedUserRole(other);
        }

        public ScopedUserRoleExport Export()
        {
            return new ScopedUserRoleExport(this);
        }
    }
    
    /// <summary>
    /// Records give value equality, which is what lets the scope hash sets drop duplicate ids.
    /// </summary>
    public record ScopedUserRoleProject(ProjectId ProjectId) : IChildOfScopedUserRole;
    public record ScopedUserRoleDeploymentEnvironment(DeploymentEnvironmentId DeploymentEnvironmentId) : IChildOfScopedUserRole;
    public record ScopedUserRoleTenant(TenantId TenantId) : IChildOfScopedUserRole;
    public record ScopedUserRoleProjectGroup(string ProjectGroupId) : IChildOfScopedUserRole;
    
    
    /// <summary>
    /// Flat, read-only view of a role for audit output; its collection property names match the
    /// AuditPropertyName values declared on the role's scope sets.
    /// </summary>
    public class ScopedUserRoleAudit
    {
        public string Id { get; }
        public string  Name { get; }
        public string  UserRoleId { get; }
        public string  TeamId { get; }
        public SpaceId? SpaceId { get; }
        public ReferenceCollection<ProjectId> ProjectIds { get; }
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; }
        public ReferenceCollection<TenantId> TenantIds { get; }
        public ReferenceCollection ProjectGroupIds { get; }
        
        /// <summary>
        /// Copies the scalar fields directly and converts each scope set with the same converter
        /// the role's attributes name, so audit and export describe scopes in the same id form.
        /// </summary>
        public ScopedUserRoleAudit(ScopedUserRole input)
        {
            Id = input.Id;
            Name = input.Name;
            UserRoleId = input.UserRoleId;
            TeamId = input.TeamId;
            SpaceId = input.SpaceId;
            ProjectGroupIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjectGroups.Audit(input.ProjectGroupsInScope);
            ProjectIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedProjects.Audit(input.ProjectsInScope);
            EnvironmentIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedDeploymentEnvironments.Audit(input.DeploymentEnvironmentsInScope);
            TenantIds = ScopedUserRoleExportAndAuditPropertyConverters.AssociatedTenants.Audit(input.TenantsInScope);
            
        }
    }
}
