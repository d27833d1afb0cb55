// The parts of the 0177 role upgrade step that Script0181 reuses: its permission enum, role and scoped
// role shapes, and the helpers that insert a role and a scoped role. The step's own Execute is not in
// the parts and is not rebuilt here.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// The helpers share one serializer settings object, built once when the class is first used.
    /// </summary>
    public static class Script0177AddSystemToggleSupportToRoles
    {
        static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        /// <summary>
        /// Inserts the role under a newly allocated key and returns its id, e.g. "UserRoles-12".
        /// </summary>
        public static string CreateRole(MigrationUserRole role, IDbCommandExecutor commandExecutor)
        {
            // Id is set on the caller's object, so the same role object carries its new id after
            // the call.
            role.Id = $"UserRoles-{commandExecutor.AllocateSingleKey("UserRole")}";
            // Only these four fields go into the JSON column; Id and Name have their own columns
            // and are left out of it.
            var json = new UserRoleJson
            {
                Description = role.Description,
                GrantedSpacePermissions = role.GrantedSpacePermissions,
                GrantedSystemPermissions = role.GrantedSystemPermissions,
                CanBeDeleted = role.CanBeDeleted
            };

            // Name, like Id, is bound as a named parameter into its own column.
            commandExecutor.ExecuteNonQuery("INSERT INTO [dbo].[UserRole] ([Id], [Name], [JSON]) VALUES(@Id, @Name, @JSON)",
                new Dictionary<string, object>
                {
                    { "Id", role.Id },
                    { "Name", role.Name },
                    { "JSON", JsonConvert.SerializeObject(json, JsonSettings) }
                });

            return role.Id;
        }

        /// <summary>
        /// Inserts a scoped role for the team of the given one, granting userRoleId with its scopes,
        /// in the given space, under a newly allocated key.
        /// </summary>
        public static void InsertScopedUserRoles(string userRoleId, MigrationScopedUserRole scopedUserRole, SpaceId spaceId, IDbCommandExecutor commandExecutor)
        {
            // This is the new row's own id, e.g. key 7 gives "ScopedUserRoles-7".
            // scopedUserRole.Id is neither read nor updated.
            var id = $"ScopedUserRoles-{commandExecutor.AllocateSingleKey("ScopedUserRole")}";
            // The JSON carries the new row id as its Name, together with the four scope lists
            // exactly as given.
            var json = new NewScopedUserRoleJson(id)
            {
                ProjectIds = scopedUserRole.ProjectIds,
                EnvironmentIds = scopedUserRole.EnvironmentIds,
                TenantIds = scopedUserRole.TenantIds,
                ProjectGroupIds = scopedUserRole.ProjectGroupIds
            };

            // The spaceId argument, not scopedUserRole.SpaceId, decides the space. Null picks the
            // statement without a SpaceId column, so the row gets no space. The statement and the
            // parameter list must agree on whether SpaceId is present.
            var insertStatement = spaceId != null
                ? "INSERT INTO [dbo].[ScopedUserRole] ([Id], [TeamId], [SpaceId], [UserRoleId], [JSON]) VALUES(@Id, @TeamId, @SpaceId, @UserRoleId, @JSON)"
                : "INSERT INTO [dbo].[ScopedUserRole] ([Id], [TeamId], [UserRoleId], [JSON]) VALUES(@Id, @TeamId, @UserRoleId, @JSON)";
            // TeamId comes from the scoped role object, while the user role id comes from the
            // argument; scopedUserRole.UserRoleId is not used.
            var parameters = new Dictionary<string, object>
            {
                { "Id", id },
                { "TeamId", scopedUserRole.TeamId },
                { "UserRoleId", userRoleId },
                { "JSON", JsonConvert.SerializeObject(json, JsonSettings) }
            };
            // Added only together with the statement that names @SpaceId; the unwrapped Value is
            // what gets bound.
            if (spaceId != null)
                parameters.Add("SpaceId", spaceId.Value);

            commandExecutor.ExecuteNonQuery(insertStatement, parameters);
        }

        /// <summary>
        /// A built-in role as the step knew it: the given permissions are space permissions, and a
        /// base role adds its own space and system permissions.
        /// </summary>
        public class MigrationBuiltInRole
        {
            /// <summary>
            /// Held as sets, so a permission granted both directly and by the base role appears
            /// only once.
            /// </summary>
            readonly HashSet<MigrationPermission> grantedSpacePermissions;
            readonly HashSet<MigrationPermission> grantedSystemPermissions;

            /// <summary>
            /// Every permission passed here goes into the space set. The system set can only be
            /// filled from a base role, which was built the same way, so it stays empty for every
            /// role built through this constructor.
            /// </summary>
            public MigrationBuiltInRole(string name, MigrationBuiltInRole? baseRole, params MigrationPermission[] grantedPermissions)
            {
                Name = name;
                grantedSpacePermissions = new HashSet<MigrationPermission>(grantedPermissions);
                grantedSystemPermissions = new HashSet<MigrationPermission>();
                // For example, a role granting ProjectView whose base grants ProjectEdit ends up
                // with both as space permissions.
                if (baseRole != null)
                {
                    grantedSpacePermissions.AddRange(baseRole.GrantedSpacePermissions);
                    grantedSystemPermissions.AddRange(baseRole.GrantedSystemPermissions);
                }
            }

            /// <summary>
            /// Name is fixed at construction, while Description is settable afterwards.
            /// </summary>
            public string Name { get; }
            public string? Description { get; set; }
            /// <summary>
            /// The private sets are exposed read-only, so callers cannot change a built-in role's
            /// permissions.
            /// </summary>
            public IReadOnlyCollection<MigrationPermission> GrantedSpacePermissions => grantedSpacePermissions;
            public IReadOnlyCollection<MigrationPermission> GrantedSystemPermissions => grantedSystemPermissions;
        }

        /// <summary>
        /// This is the mutable role shape that CreateRole reads; only Id is written back to it.
        /// </summary>
        public class MigrationUserRole
        {
            public MigrationUserRole()
            {
            }

            public MigrationUserRole(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Starts null and is set by CreateRole.
            /// </summary>
            public string? Id { get; set; }
            public string? Name { get; set; }
            public string? Description { get; set; }
            /// <summary>
            /// Unlike the built-in role's sets, these lists may hold duplicates, and they keep
            /// their given order when serialized.
            /// </summary>
            public List<MigrationPermission> GrantedSpacePermissions { get; set; } = new();
            public List<MigrationPermission> GrantedSystemPermissions { get; set; } = new();
            /// <summary>
            /// Defaults to true, and CreateRole copies the value unchanged into the JSON column.
            /// </summary>
            public bool CanBeDeleted { get; set; } = true;
        }

        /// <summary>
        /// This is the input to InsertScopedUserRoles, which reads TeamId and the four scope lists
        /// from it.
        /// </summary>
        public class MigrationScopedUserRole
        {
            public MigrationScopedUserRole()
            {
            }

            /// <summary>
            /// This constructor leaves Id, TeamId and SpaceId null; TeamId is the value
            /// InsertScopedUserRoles binds as the row's team.
            /// </summary>
            public MigrationScopedUserRole(string userRoleId,
                ReferenceCollection<ProjectId> projectIds,
                ReferenceCollection projectGroupIds,
                ReferenceCollection<DeploymentEnvironmentId> environmentIds,
                ReferenceCollection<TenantId> tenantIds)
            {
                UserRoleId = userRoleId;
                ProjectIds = projectIds;
                ProjectGroupIds = projectGroupIds;
                EnvironmentIds = environmentIds;
                TenantIds = tenantIds;
            }

            /// <summary>
            /// Neither Id nor SpaceId is read by InsertScopedUserRoles.
            /// </summary>
            public string? Id { get; set; }
            public string? TeamId { get; set; }
            public string? UserRoleId { get; set; }
            public SpaceId? SpaceId { get; set; }
            /// <summary>
            /// The defaults are empty collections, so a list that is never set is serialized as
            /// empty rather than null.
            /// </summary>
            public ReferenceCollection<ProjectId> ProjectIds { get; set; } = new();
            public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();
            public ReferenceCollection<TenantId> TenantIds { get; set; } = new();
            /// <summary>
            /// ProjectGroupIds is the non-generic ReferenceCollection, unlike the other three scope
            /// lists.
            /// </summary>
            public ReferenceCollection ProjectGroupIds { get; set; } = new();
        }

        /// <summary>
        /// The scoped role's JSON column: its name and its four scope lists.
        /// </summary>
        public class NewScopedUserRoleJson
        {
            /// <summary>
            /// InsertScopedUserRoles passes the new row id as the name.
            /// </summary>
            public NewScopedUserRoleJson(string name)
            {
                Name = name;
            }

            public string Name { get; }
            public ReferenceCollection<ProjectId> ProjectIds { get; set; } = new();
            public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();
            public ReferenceCollection<TenantId> TenantIds { get; set; } = new();
            public ReferenceCollection ProjectGroupIds { get; set; } = new();
        }

        /// <summary>
        /// This shape is private, so the JSON column's layout is decided only by CreateRole.
        /// </summary>
        class UserRoleJson
        {
            public string? Description { get; set; }
            public List<MigrationPermission> GrantedSpacePermissions { get; set; } = new();
            public List<MigrationPermission> GrantedSystemPermissions { get; set; } = new();
            /// <summary>
            /// There is no default here, unlike MigrationUserRole; CreateRole always copies the
            /// value across.
            /// </summary>
            public bool CanBeDeleted { get; set; }
        }

        /// <summary>
        /// The permissions as the upgrade steps of this time know them; stored by name.
        /// </summary>
        public enum MigrationPermission
        {
            /// <summary>
            /// Members are numbered implicitly from None = 0 in declaration order, so inserting or
            /// reordering a member shifts the number of every later one. None is in neither set, so
            /// IsSystemPermissionOnly is false for it.
            /// </summary>
            None,
            /// <summary>
            /// AdministerSystem is in SystemOnlyPermissions and not in MixedScopePermissions, so
            /// IsSystemPermissionOnly is true for it.
            /// </summary>
            [Description("Perform system-level functions like configuring HTTP web hosting, the public URL, server nodes, maintenance mode, and server diagnostics")]
            AdministerSystem, // SYSTEM LEVEL ONLY
            [Description("Edit project details")]
            ProjectEdit,
            [Description("View the details of projects")]
            ProjectView,
            [Description("Create projects")]
            ProjectCreate,
            [Description("Delete projects")]
            ProjectDelete,
            [Description("View the deployment process and channels associated with a project")]
            ProcessView,
            [Description("Edit the deployment process and channels associated with a project")]
            ProcessEdit,
            [Description("Edit variables belonging to a project")]
            VariableEdit,
            [Description("Edit non-environment scoped variables belonging to a project or library variable set")]
            VariableEditUnscoped,
            [Description("View variables belonging to a project or library variable set")]
            VariableView,
            [Description("View non-environment scoped variables belonging to a project or library variable set")]
            VariableViewUnscoped,
            [Description("Create a release for a project")]
            ReleaseCreate,
            [Description("View a release of a project")]
            ReleaseView,
            [Description("Edit a release of a project")]
            ReleaseEdit,
            [Description("Delete a release of a project")]
            ReleaseDelete,
            [Description("Block a release from progressing to the next lifecycle phase")]
            DefectReport,
            [Description("Unblock a release so it can progress to the next phase")]
            DefectResolve,
            [Description("Deploy releases to target environments")]
            DeploymentCreate,
            [Description("Delete deployments")]
            DeploymentDelete,
            [Description("View deployments")]
            DeploymentView,
            /// <summary>
            /// EnvironmentView is in neither set, so IsSystemPermissionOnly is false for it.
            /// </summary>
            [Description("View environments")]
            EnvironmentView, // SPACE ONLY
            [Description("Create environments")]
            EnvironmentCreate, // SPACE ONLY
            [Description("Edit environments")]
            EnvironmentEdit, // SPACE ONLY
            [Description("Delete environments")]
            EnvironmentDelete, // SPACE ONLY
            [Description("Create machines")]
            MachineCreate,
            [Description("Edit machines")]
            MachineEdit,
            [Description("View machines")]
            MachineView,
            [Description("Delete machines")]
            MachineDelete,
            [Description("View the artifacts created manually and during deployment")]
            ArtifactView,
            [Description("Manually create artifacts")]
            ArtifactCreate,
            [Description("Edit the details describing artifacts")]
            ArtifactEdit,
            [Description("Delete artifacts")]
            ArtifactDelete,
            [Description("View package feeds and the packages in them")]
            FeedView,
            /// <summary>
            /// EventView is in MixedScopePermissions, so IsSystemPermissionOnly is false for it.
            /// </summary>
            [Description("View Events, including access to the Audit screen")]
            EventView,
            [Description("View library variable sets")]
            LibraryVariableSetView,
            [Description("Create library variable sets")]
            LibraryVariableSetCreate,
            [Description("Edit library variable sets")]
            LibraryVariableSetEdit,
            [Description("Delete library variable sets")]
            LibraryVariableSetDelete,
            [Description("View project groups")]
            ProjectGroupView,
            [Description("Create project groups")]
            ProjectGroupCreate,
            [Description("Edit project groups")]
            ProjectGroupEdit,
            [Description("Delete project groups")]
            ProjectGroupDelete,
            /// <summary>
            /// All four team permissions are in MixedScopePermissions.
            /// </summary>
            [Description("Create teams")]
            TeamCreate,
            [Description("View teams")]
            TeamView,
            [Description("Edit teams")]
            TeamEdit,
            [Description("Delete teams")]
            TeamDelete,
            /// <summary>
            /// UserView, UserInvite, UserRoleView and UserRoleEdit are all in
            /// SystemOnlyPermissions, so each counts as system-only even without an inline marker.
            /// </summary>
            [Description("View users")]
            UserView,
            [Description("Invite users to register accounts")]
            UserInvite,
            [Description("View other user's roles")]
            UserRoleView,
            [Description("Edit user role definitions")]
            UserRoleEdit,
            /// <summary>
            /// All four task permissions are in MixedScopePermissions.
            /// </summary>
            [Description("View summary-level information associated with a task")]
            TaskView,
            [Description("Explicitly create (run) server tasks")]
            TaskCreate,
            [Description("Cancel server tasks")]
            TaskCancel,
            [Description("Edit server tasks")]
            TaskEdit,
            [Description("View interruptions generated during deployments")]
            InterruptionView,
            [Description("Take responsibility for and submit interruptions generated during deployments")]
            InterruptionSubmit,
            [Description("Take responsibility for and submit interruptions generated during deployments when the user is in a designated responsible team")]
            InterruptionViewSubmitResponsible,
            /// <summary>
            /// The three built-in feed permissions are in neither set, so IsSystemPermissionOnly is
            /// false for them.
            /// </summary>
            [Description("Push new packages to the built-in package repository")]
            BuiltInFeedPush,
            [Description("Replace or delete packages in the built-in package repository")]
            BuiltInFeedAdminister,
            [Description("Retrieve the contents of packages in the built-in package repository")]
            BuiltInFeedDownload,
            [Description("View step templates")]
            ActionTemplateView,
            [Description("Create step templates")]
            ActionTemplateCreate,
            [Description("Edit step templates")]
            ActionTemplateEdit,
            [Description("Delete step templates")]
            ActionTemplateDelete,
            [Description("Create lifecycles")]
            LifecycleCreate,
            [Description("View lifecycles")]
            LifecycleView,
            [Description("Edit lifecycles")]
            LifecycleEdit,
            [Description("Delete lifecycles")]
            LifecycleDelete,
            [Description("View accounts")]
            AccountView,
            [Description("Edit accounts")]
            AccountEdit,
            [Description("Create accounts")]
            AccountCreate,
            [Description("Delete accounts")]
            AccountDelete,
            [Description("Create tenants")]
            TenantCreate,
            [Description("Edit tenants")]
            TenantEdit,
            [Description("View tenants")]
            TenantView,
            [Description("Delete tenants")]
            TenantDelete,
            [Description("Create tag sets")]
            TagSetCreate, // SPACE ONLY
            [Description("Edit tag sets")]
            TagSetEdit, // SPACE ONLY
            [Description("Delete tag sets")]
            TagSetDelete, // SPACE ONLY
            [Description("Create health check policies")]
            MachinePolicyCreate,
            [Description("View health check policies")]
            MachinePolicyView,
            [Description("Edit health check policies")]
            MachinePolicyEdit,
            [Description("Delete health check policies")]
            MachinePolicyDelete,
            [Description("Create proxies")]
            ProxyCreate,
            [Description("View proxies")]
            ProxyView,
            [Description("Edit proxies")]
            ProxyEdit,
            [Description("Delete proxies")]
            ProxyDelete,
            [Description("Create subscriptions")]
            SubscriptionCreate,
            [Description("View subscriptions")]
            SubscriptionView,
            [Description("Edit subscriptions")]
            SubscriptionEdit,
            [Description("Delete subscriptions")]
            SubscriptionDelete,
            [Description("Create triggers")]
            TriggerCreate,
            [Description("View triggers")]
            TriggerView,
            [Description("Edit triggers")]
            TriggerEdit,
            [Description("Delete triggers")]
            TriggerDelete,
            [Description("View certificates")]
            CertificateView,
            [Description("Create certificates")]
            CertificateCreate,
            [Description("Edit certificates")]
            CertificateEdit,
            [Description("Delete certificates")]
            CertificateDelete,
            [Description("Export certificate private-keys")]
            CertificateExportPrivateKey,
            [Description("Edit users")]
            UserEdit, // SYSTEM LEVEL ONLY
            [Description("Configure server settings like Authentication, SMTP, and HTTP Security Headers")]
            ConfigureServer, // SYSTEM LEVEL ONLY
            [Description("Edit feeds")]
            FeedEdit,
            [Description("View the workers in worker pools")]
            WorkerView,
            [Description("Edit workers and worker pools")]
            WorkerEdit,
            /// <summary>
            /// RunSystem is in MixedScopePermissions, so it is not counted as system-only.
            /// </summary>
            [Description("Run background actions that don't require user principal")]
            RunSystem,
            /// <summary>
            /// All four space permissions are in SystemOnlyPermissions.
            /// </summary>
            [Description("Edit spaces")]
            SpaceEdit,
            [Description("View spaces")]
            SpaceView,
            [Description("Delete spaces")]
            SpaceDelete,
            [Description("Create spaces")]
            SpaceCreate,
            /// <summary>
            /// PackageMetadataPush is the last member and is in neither set.
            /// </summary>
            [Description("Create/update custom package metadata")]
            PackageMetadataPush,
        }
    }

    /// <summary>
    /// Classifies MigrationPermission values by scope through two fixed sets.
    /// </summary>
    public static class Script0177MigrationPermissionExtensionMethods
    {
        /// <summary>
        /// These are the only permissions for which IsSystemPermissionOnly can return true.
        /// </summary>
        static readonly HashSet<Script0177AddSystemToggleSupportToRoles.MigrationPermission> SystemOnlyPermissions = new()
        {
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.AdministerSystem,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.ConfigureServer,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.UserEdit,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.UserRoleEdit,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.UserRoleView,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.UserView,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.UserInvite,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.SpaceView,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.SpaceEdit,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.SpaceCreate,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.SpaceDelete
        };

        /// <summary>
        /// Membership here overrides SystemOnlyPermissions. As the sets stand they share no member,
        /// so the result equals membership in SystemOnlyPermissions. A permission later added to
        /// both sets would count as not system-only.
        /// </summary>
        static readonly HashSet<Script0177AddSystemToggleSupportToRoles.MigrationPermission> MixedScopePermissions = new()
        {
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TeamView,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TeamEdit,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TeamCreate,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TeamDelete,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.EventView,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TaskCancel,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TaskCreate,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TaskEdit,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.TaskView,
            Script0177AddSystemToggleSupportToRoles.MigrationPermission.RunSystem
        };

        /// <summary>
        /// True for a permission granted at system level only, never in a space.
        /// </summary>
        public static bool IsSystemPermissionOnly(this Script0177AddSystemToggleSupportToRoles.MigrationPermission permission)
            => SystemOnlyPermissions.Contains(permission) && !MixedScopePermissions.Contains(permission);
    }
}
