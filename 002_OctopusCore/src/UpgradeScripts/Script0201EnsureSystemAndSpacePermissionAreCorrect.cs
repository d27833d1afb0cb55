/*
 * Removes misplaced permissions from user roles stored as JSON in the UserRole table. Execute
 * loads every row through GetExistingRoles into an in-memory list, then checks each role's two
 * permission lists against the scope rules in MigrationTimePermissionExtensions. A system list
 * holding any permission that is valid only at space level is cut down to its system-capable
 * entries, and a space list holding any system-only permission is cut down to its space-capable
 * entries. Each changed role is written back through UpdateRole with the same serializer settings
 * used to read it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Shared.Util;


namespace Octopus.Core.UpgradeScripts
{
    public class Script0201EnsureSystemAndSpacePermissionAreCorrect : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// One settings instance is shared by deserialization in GetExistingRoles and serialization
        /// in UpdateRole, so permission values are written back in the form they were read.
        /// </summary>
        static readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        /// <summary>
        /// For example, a role whose system list is [AdministerSystem, ProjectView, TaskView] and
        /// whose space list is [SpaceView, ProjectEdit] has both lists corrected and ends with
        /// system [AdministerSystem, TaskView] and space [ProjectEdit]. Roles needing no change are
        /// never written.
        /// </summary>
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            log.LogInformation("-- User Roles GrantedSpacePermissions and GrantedSystemPermissions corrections --");
            // get existing roles
            var existingRoles = GetExistingRoles(commandExecutor).ToList();

            log.LogInformation("Starting cleanup");

            // The counter grows once per corrected list, not once per role, so a role whose system
            // and space lists are both corrected adds two to the "Repaired" total.
            var rolesFixed = 0;
            foreach (var (id, json) in existingRoles)
            {
                // The null-conditional chain yields null for a row whose JSON deserialized to null
                // or that has no system list; comparing with true treats that as "no change". The
                // trigger is any permission listed in neither scope set, such as ProjectView or
                // None.
                if (json?.GrantedSystemPermissions?.Any(x => MigrationTimePermissionExtensions.AppliesAtSpaceLevelOnly(x)) == true)
                {
                    log.LogInformation("modifying GrantedSystemPermissions on role with id: " + id + ".");

                    // The kept entries are those in the system-only or mixed-scope sets. From
                    // [AdministerSystem, ProjectView, TaskView] this keeps AdministerSystem and
                    // TaskView and drops ProjectView.
                    var validPermissions = json.GrantedSystemPermissions.Where(x => MigrationTimePermissionExtensions.CanApplyAtSystemLevel(x)).ToList();
                    // Except returns distinct values, so a dropped permission appearing twice in
                    // the list is logged only once.
                    log.LogInformation("removing the following invalid system permissions: " + json.GrantedSystemPermissions.Except(validPermissions).ReadableJoin() + ".");

                    // The filtered list replaces the old one on the same object, so the space-list
                    // check below sees this change, and its own update writes both corrections.
                    json.GrantedSystemPermissions = validPermissions;
                    UpdateRole(id, json, commandExecutor);
                    rolesFixed++;
                }

                // Here the trigger is any system-only permission, such as SpaceView or UserEdit.
                // Kept entries are those not in the system-only set, so [SpaceView, ProjectEdit,
                // TeamView] becomes [ProjectEdit, TeamView].
                if (json?.GrantedSpacePermissions?.Any(x => MigrationTimePermissionExtensions.AppliesAtSystemLevelOnly(x)) == true)
                {
                    log.LogInformation("modifying GrantedSpacePermissions on role with id: " + id + ".");

                    var validPermissions = json.GrantedSpacePermissions.Where(x => MigrationTimePermissionExtensions.CanApplyAtSpaceLevel(x)).ToList();
                    log.LogInformation("removing the following invalid space permissions: " + json.GrantedSpacePermissions.Except(validPermissions).ReadableJoin() + ".");

                    json.GrantedSpacePermissions = validPermissions;
                    // When both lists needed correcting, the role is written twice; this second
                    // write carries the already-filtered system list as well.
                    UpdateRole(id, json, commandExecutor);
                    rolesFixed++;
                }
            }

            log.LogInformation($"Checked {existingRoles.Count} UserRoles.");
            log.LogInformation($"Repaired {rolesFixed} UserRoles.");
        }

        /// <summary>
        /// Reads Id from column 0 and the JSON text from column 2 of each row and deserializes it.
        /// Rows are collected inside the reader callback and the list is returned once the callback
        /// finishes.
        /// </summary>
        IEnumerable<(string id, UserRoleJSON? json)> GetExistingRoles(IDbCommandExecutor commandExecutor)
        {
            var existingRoles = new List<(string id, UserRoleJSON? json)>();
            commandExecutor.ExecuteReader("SELECT [Id], [Name], [JSON]  FROM [dbo].[UserRole]", reader =>
            {
                while (reader.Read())
                {
                    // Columns are read by position, so the order of columns in the SELECT text
                    // above must stay as it is.
                    existingRoles.Add((reader.GetString(0), JsonConvert.DeserializeObject<UserRoleJSON>(reader.GetString(2), jsonSettings)));
                }
            });
            return existingRoles;
        }

        /// <summary>
        /// Serializes the whole role object and passes the text to the executor's UpdateJson for
        /// the UserRole table and the given Id.
        /// </summary>
        void UpdateRole(string id, UserRoleJSON json, IDbCommandExecutor commandExecutor)
        {
            commandExecutor.UpdateJson("UserRole", id, JsonConvert.SerializeObject(json, jsonSettings));
        }

        /// <summary>
        /// Holds the parts of a role's JSON that the script reads or keeps; it is the object
        /// serialized back by UpdateRole, so only its four properties are in the written text.
        /// </summary>
        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        class UserRoleJSON
        {
            public string? Description { get; set; }
            public List<MigrationTimePermission>? GrantedSpacePermissions { get; set; }
            public List<MigrationTimePermission>? GrantedSystemPermissions { get; set; }
            public bool CanBeDeleted { get; set; }
        }

        /// <summary>
        /// Sorts permissions into three disjoint groups: system-only, mixed-scope, and everything
        /// else, which counts as space-only. The four predicates reduce to set membership:
        /// AppliesAtSystemLevelOnly is "in the system-only set", AppliesAtAllLevels is "in the
        /// mixed set", and AppliesAtSpaceLevelOnly is "in neither set".
        /// </summary>
        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        [SuppressMessage("Design", "MA0048:File name must match type name")]
        static class MigrationTimePermissionExtensions
        {
            /// <summary>
            /// The HashSet initializer drops any duplicate entry before the values are copied into
            /// the read-only list. Contains on the resulting collection is a linear scan over its
            /// eleven entries.
            /// </summary>
            static readonly ReadOnlyCollection<MigrationTimePermission> SystemOnlyPermissions = new(
                new HashSet<MigrationTimePermission>
                {
                    MigrationTimePermission.AdministerSystem,
                    MigrationTimePermission.ConfigureServer,
                    MigrationTimePermission.UserEdit,
                    MigrationTimePermission.UserRoleEdit,
                    MigrationTimePermission.UserRoleView,
                    MigrationTimePermission.UserView,
                    MigrationTimePermission.UserInvite,
                    MigrationTimePermission.SpaceView,
                    MigrationTimePermission.SpaceEdit,
                    MigrationTimePermission.SpaceCreate,
                    MigrationTimePermission.SpaceDelete
                }.ToList());

            /// <summary>
            /// Mixed-scope permissions are valid in both lists, so Execute never removes them from
            /// either one.
            /// </summary>
            static readonly ReadOnlyCollection<MigrationTimePermission> MixedScopePermissions = new(
                new HashSet<MigrationTimePermission>
                {
                    MigrationTimePermission.TeamView,
                    MigrationTimePermission.TeamEdit,
                    MigrationTimePermission.TeamCreate,
                    MigrationTimePermission.TeamDelete,
                    MigrationTimePermission.EventView,
                    MigrationTimePermission.TaskCancel,
                    MigrationTimePermission.TaskCreate,
                    MigrationTimePermission.TaskEdit,
                    MigrationTimePermission.TaskView,
                    MigrationTimePermission.RunSystem
                }.ToList());

            public static IReadOnlyCollection<MigrationTimePermission> SystemOnly() => SystemOnlyPermissions;
            public static IReadOnlyCollection<MigrationTimePermission> MixedScope() => MixedScopePermissions;

            /// <summary>
            /// Because the two sets share no member, the second test never changes the result: a
            /// permission can apply at space level exactly when it is not system-only. For example,
            /// ProjectEdit gives true and SpaceView gives false.
            /// </summary>
            public static bool CanApplyAtSpaceLevel(MigrationTimePermission permission)
            {
                return (!SystemOnlyPermissions.Contains(permission)) || MixedScopePermissions.Contains(permission);
            }

            /// <summary>
            /// True only for members of the two listed sets; for example TaskView gives true and
            /// EnvironmentView gives false.
            /// </summary>
            public static bool CanApplyAtSystemLevel(MigrationTimePermission permission)
            {
                return SystemOnlyPermissions.Contains(permission) || MixedScopePermissions.Contains(permission);
            }

            /// <summary>
            /// True for every permission in neither set, including None and the members marked as
            /// space-only, since those appear in neither set.
            /// </summary>
            public static bool AppliesAtSpaceLevelOnly(MigrationTimePermission permission)
            {
                return CanApplyAtSpaceLevel(permission) && !CanApplyAtSystemLevel(permission);
            }

            /// <summary>
            /// Reduces to membership of the system-only set, because any such member also passes
            /// CanApplyAtSystemLevel and fails CanApplyAtSpaceLevel.
            /// </summary>
            public static bool AppliesAtSystemLevelOnly(MigrationTimePermission permission)
            {
                return !CanApplyAtSpaceLevel(permission) && CanApplyAtSystemLevel(permission);
            }

            /// <summary>
            /// Reduces to membership of the mixed-scope set, because a system-only member fails the
            /// space test and a member of neither set fails the system test.
            /// </summary>
            public static bool AppliesAtAllLevels(MigrationTimePermission permission)
            {
                return CanApplyAtSystemLevel(permission) && CanApplyAtSpaceLevel(permission);
            }
        }

        /// <summary>
        /// A copy of the permission values local to this script, against which stored role JSON is
        /// deserialized. The Description attributes carry only display text and play no part in the
        /// scope checks.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "MA0048:File name must match type name")]
        enum MigrationTimePermission
        {
            /// <summary>
            /// Members take implicit sequential values starting from None at zero, so inserting or
            /// reordering members would change the number behind every later member.
            /// </summary>
            None,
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
            [Description("Create teams")]
            TeamCreate,
            [Description("View teams")]
            TeamView,
            [Description("Edit teams")]
            TeamEdit,
            [Description("Delete teams")]
            TeamDelete,
            [Description("View users")]
            UserView,
            [Description("Invite users to register accounts")]
            UserInvite,
            [Description("View other user's roles")]
            UserRoleView,
            [Description("Edit user role definitions")]
            UserRoleEdit,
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
            [Description("Run background actions that don't require user principal")]
            RunSystem,
            [Description("Edit spaces")]
            SpaceEdit,
            [Description("View spaces")]
            SpaceView,
            [Description("Delete spaces")]
            SpaceDelete,
            [Description("Create spaces")]
            SpaceCreate,
            [Description("Create/update custom package metadata")]
            PackageMetadataPush,
        }
    }
}
