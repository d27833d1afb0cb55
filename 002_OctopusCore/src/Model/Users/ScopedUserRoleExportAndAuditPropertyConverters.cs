/*
 * Converts the project, environment, tenant and project group sets of a scoped user role to and
 * from collections of ids, for export and for audit. Every converter follows one pattern. Import
 * wraps each id in its scoped-role entry type and gathers the entries into a hash set. Export maps
 * each entry back to its id. Audit returns exactly what Export returns, so audit records and
 * exports show the same id collections.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Users;

static class ScopedUserRoleExportAndAuditPropertyConverters
{
    /// <summary>
    /// Import builds the set with ToHashSet, so entries that are equal under the entry type's
    /// equality collapse into one, and the result can be smaller than the input.
    /// </summary>
    internal class AssociatedProjects : IExportablePropertyConverter<IReadOnlySet<ScopedUserRoleProject>,
        ReferenceCollection<ProjectId>>,
        IAuditablePropertyConverter<IReadOnlySet<ScopedUserRoleProject>,
            ReferenceCollection<ProjectId>>
    {
        public static IReadOnlySet<ScopedUserRoleProject> Import(ReferenceCollection<ProjectId> input) =>
            input.Select(x => new ScopedUserRoleProject(x)).ToHashSet();

        /// <summary>
        /// Only the ProjectId of each entry is written out; this is the inverse direction of
        /// Import.
        /// </summary>
        public static ReferenceCollection<ProjectId> Export(IReadOnlySet<ScopedUserRoleProject> input) =>
            new(input.Select(x => x.ProjectId));

        /// <summary>
        /// Delegates to Export, so any change to the export shape also changes what audit records
        /// contain.
        /// </summary>
        public static ReferenceCollection<ProjectId> Audit(IReadOnlySet<ScopedUserRoleProject> input) =>
            Export(input);
    }

    internal class AssociatedDeploymentEnvironments : IExportablePropertyConverter<
        IReadOnlySet<ScopedUserRoleDeploymentEnvironment>,
        CalvaDor.MessageContracts.ReferenceCollection<DeploymentEnvironmentId>>,
        IAuditablePropertyConverter<IReadOnlySet<ScopedUserRoleDeploymentEnvironment>,
            CalvaDor.MessageContracts.ReferenceCollection<DeploymentEnvironmentId>>
    {
        /// <summary>
        /// Same pattern as projects, here keyed by DeploymentEnvironmentId.
        /// </summary>
        public static IReadOnlySet<ScopedUserRoleDeploymentEnvironment> Import(
            ReferenceCollection<DeploymentEnvironmentId> input) =>
            input.Select(x => new ScopedUserRoleDeploymentEnvironment(x)).ToHashSet();

        public static ReferenceCollection<DeploymentEnvironmentId> Export(
            IReadOnlySet<ScopedUserRoleDeploymentEnvironment> input) =>
            new(input.Select(x => x.DeploymentEnvironmentId));

        public static ReferenceCollection<DeploymentEnvironmentId> Audit(
            IReadOnlySet<ScopedUserRoleDeploymentEnvironment> input) => Export(input);
    }

    internal class AssociatedTenants : IExportablePropertyConverter<IReadOnlySet<ScopedUserRoleTenant>,
        ReferenceCollection<TenantId>>,
        IAuditablePropertyConverter<IReadOnlySet<ScopedUserRoleTenant>,
            ReferenceCollection<TenantId>>
    {
        /// <summary>
        /// Same pattern again, keyed by TenantId.
        /// </summary>
        public static IReadOnlySet<ScopedUserRoleTenant> Import(ReferenceCollection<TenantId> input) =>
            input.Select(x => new ScopedUserRoleTenant(x)).ToHashSet();

        public static ReferenceCollection<TenantId> Export(IReadOnlySet<ScopedUserRoleTenant> input) =>
            new(input.Select(x => x.TenantId));

        public static ReferenceCollection<TenantId> Audit(IReadOnlySet<ScopedUserRoleTenant> input) =>
            Export(input);
    }

    /// <summary>
    /// Unlike the other three converters, project groups use the non-generic ReferenceCollection,
    /// so Import passes each element straight to the ScopedUserRoleProjectGroup constructor without
    /// a typed id.
    /// </summary>
    internal class AssociatedProjectGroups : IExportablePropertyConverter<IReadOnlySet<ScopedUserRoleProjectGroup>,
        ReferenceCollection>,
        IAuditablePropertyConverter<IReadOnlySet<ScopedUserRoleProjectGroup>,
            ReferenceCollection>
    {
        public static IReadOnlySet<ScopedUserRoleProjectGroup> Import(ReferenceCollection input) =>
            input.Select(x => new ScopedUserRoleProjectGroup(x)).ToHashSet();

        /// <summary>
        /// Export writes back each ProjectGroupId into the untyped collection.
        /// </summary>
        public static ReferenceCollection Export(IReadOnlySet<ScopedUserRoleProjectGroup> input) =>
            new(input.Select(x => x.ProjectGroupId));

        public static ReferenceCollection Audit(IReadOnlySet<ScopedUserRoleProjectGroup> input) =>
            Export(input);
    }
}
