/*
 * Strips the four subscription permissions (view, edit, create, delete) from the system-level
 * permission lists stored in the UserRole table. Execute first reads every row through
 * GetExistingRoles, which parses each row's JSON column into a UserRoleJSON object. It then
 * filters the matching permissions out of each affected role in memory and writes that role back
 * through UpdateRole. Reading and writing use the same serializer settings so the JSON keeps one
 * format. At the end it logs how many roles were checked and how many were rewritten.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using IDataReader = System.Data.IDataReader;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// An upgrade step run through an IDbCommandExecutor. It changes only rows whose
    /// GrantedSystemPermissions hold a subscription permission, so running it a second time finds
    /// nothing to change.
    /// </summary>
    public class Script0193RemoveInvalidPermissionsFromUserRoles_A : DbCommandExecutorUpgradeScript
    {
        // We have to maintain a version of the enum as it is at the time of this script

        enum MigrationPermission
        {
            /// <summary>
            /// These members give the permission values that stored role JSON is parsed into and
            /// written back as, so each name and number must stay as it is here. Whether entries
            /// are matched by name or by number depends on jsonSettings.
            /// </summary>
            None = 0,

            [Description("Perform system-level functions like configuring HTTP web hosting, the public URL, server nodes, maintenance mode, and server diagnostics")]
            AdministerSystem = 1,

            [Description("Edit project details")]
            ProjectEdit = 2,

            [Description("View the details of projects")]
            ProjectView = 3,

            [Description("Create projects")]
            ProjectCreate = 4,

            [Description("Delete projects")]
            ProjectDelete = 5,

            [Description("View the deployment process and channels associated with a project")]
            ProcessView = 6,

            [Description("Edit the deployment process and channels associated with a project")]
            ProcessEdit = 7,

            [Description("Edit variables belonging to a project")]
            VariableEdit = 8,

            [Description("Edit non-environment scoped variables belonging to a project or library variable set")]
            VariableEditUnscoped = 9,

            [Description("View variables belonging to a project or library variable set")]
            VariableView = 10,

            [Description("View non-environment scoped variables belonging to a project or library variable set")]
            VariableViewUnscoped = 11,

            [Description("Create a release for a project")]
            ReleaseCreate = 12,

            [Description("View a release of a project")]
            ReleaseView = 13,

            [Description("Edit a release of a project")]
            ReleaseEdit = 14,

            [Description("Delete a release of a project")]
            ReleaseDelete = 15,

            [Description("Block a release from progressing to the next lifecycle phase")]
            DefectReport = 16,

            [Description("Unblock a release so it can progress to the next phase")]
            DefectResolve = 17,

            [Description("Deploy releases to target environments")]
            DeploymentCreate = 18,

            [Description("Delete deployments")]
            DeploymentDelete = 19,

            [Description("View deployments")]
            DeploymentView = 20,

            [Description("View environments")]
            EnvironmentView = 21,

            [Description("Create environments")]
            EnvironmentCreate = 22,

            [Description("Edit environments")]
            EnvironmentEdit = 23,

            [Description("Delete environments")]
            EnvironmentDelete = 24,

            [Description("Create machines")]
            MachineCreate = 25,

            [Description("Edit machines")]
            MachineEdit = 26,

            [Description("View machines")]
            MachineView = 27,

            [Description("Delete machines")]
            MachineDelete = 28,

            [Description("View the artifacts created manually and during deployment")]
            ArtifactView = 29,

            [Description("Manually create artifacts")]
            ArtifactCreate = 30,

            [Description("Edit the details describing artifacts")]
            ArtifactEdit = 31,

            [Description("Delete artifacts")]
            ArtifactDelete = 32,

            [Description("View package feeds and the packages in them")]
            FeedView = 33,

            [Description("View Events, including access to the Audit screen")]
            EventView = 34,

            [Description("View library variable sets")]
            LibraryVariableSetView = 35,

            [Description("Create library variable sets")]
            LibraryVariableSetCreate = 36,

            [Description("Edit library variable sets")]
            LibraryVariableSetEdit = 37,

            [Description("Delete library variable sets")]
            LibraryVariableSetDelete = 38,

            [Description("View project groups")]
            ProjectGroupView = 39,

            [Description("Create project groups")]
            ProjectGroupCreate = 40,

            [Description("Edit project groups")]
            ProjectGroupEdit = 41,

            [Description("Delete project groups")]
            ProjectGroupDelete = 42,

            [Description("Create teams")]
            TeamCreate = 43,

            [Description("View teams")]
            TeamView = 44,

            [Description("Edit teams")]
            TeamEdit = 45,

            [Description("Delete teams")]
            TeamDelete = 46,

            [Description("View users")]
            UserView = 47,

            [Description("Invite users to register accounts")]
            UserInvite = 48,

            [Description("View other user's roles")]
            UserRoleView = 49,

            [Description("Edit user role definitions")]
            UserRoleEdit = 50,

            [Description("View summary-level information associated with a task")]
            TaskView = 51,

            [Description("Explicitly create (run) server tasks")]
            TaskCreate = 52,

            [Description("Cancel server tasks")]
            TaskCancel = 53,

            [Description("Edit server tasks")]
            TaskEdit = 54,

            [Description("View interruptions generated during deployments")]
            InterruptionView = 55,

            [Description("Take responsibility for and submit interruptions generated during deployments")]
            InterruptionSubmit = 56,

            [Description("Take responsibility for and submit interruptions generated during deployments when the user is in a designated responsible team")]
            InterruptionViewSubmitResponsible = 57,

            [Description("Push new packages to the built-in package repository")]
            BuiltInFeedPush = 58,

            [Description("Replace or delete packages in the built-in package repository")]
            BuiltInFeedAdminister = 59,

            [Description("Retrieve the contents of packages in the built-in package repository")]
            BuiltInFeedDownload = 60,

            [Description("View step templates")]
            ActionTemplateView = 61,

            [Description("Create step templates")]
            ActionTemplateCreate = 62,

            [Description("Edit step templates")]
            ActionTemplateEdit = 63,

            [Description("Delete step templates")]
            ActionTemplateDelete = 64,

            [Description("Create lifecycles")]
            LifecycleCreate = 65,

            [Description("View lifecycles")]
            LifecycleView = 66,

            [Description("Edit lifecycles")]
            LifecycleEdit = 67,

            [Description("Delete lifecycles")]
            LifecycleDelete = 68,

            [Description("View accounts")]
            AccountView = 69,

            [Description("Edit accounts")]
            AccountEdit = 70,

            [Description("Create accounts")]
            AccountCreate = 71,

            [Description("Delete accounts")]
            AccountDelete = 72,

            [Description("Create tenants")]
            TenantCreate = 73,

            [Description("Edit tenants")]
            TenantEdit = 74,

            [Description("View tenants")]
            TenantView = 75,

            [Description("Delete tenants")]
            TenantDelete = 76,

            [Description("Create tag sets")]
            TagSetCreate = 77,

            [Description("Edit tag sets")]
            TagSetEdit = 78,

            [Description("Delete tag sets")]
            TagSetDelete = 79,

            [Description("Create health check policies")]
            MachinePolicyCreate = 80,

            [Description("View health check policies")]
            MachinePolicyView = 81,

            [Description("Edit health check policies")]
            MachinePolicyEdit = 82,

            [Description("Delete health check policies")]
            MachinePolicyDelete = 83,

            [Description("Create proxies")]
            ProxyCreate = 84,

            [Description("View proxies")]
            ProxyView = 85,

            [Description("Edit proxies")]
            ProxyEdit = 86,

            [Description("Delete proxies")]
            ProxyDelete = 87,

            /// <summary>
            /// SubscriptionCreate through SubscriptionDelete (88 to 91) are the four values this
            /// script removes from system permission lists.
            /// </summary>
            [Description("Create subscriptions")]
            SubscriptionCreate = 88,

            [Description("View subscriptions")]
            SubscriptionView = 89,

            [Description("Edit subscriptions")]
            SubscriptionEdit = 90,

            [Description("Delete subscriptions")]
            SubscriptionDelete = 91,

            [Description("Create triggers")]
            TriggerCreate = 92,

            [Description("View triggers")]
            TriggerView = 93,

            [Description("Edit triggers")]
            TriggerEdit = 94,

            [Description("Delete triggers")]
            TriggerDelete = 95,

            [Description("View certificates")]
            CertificateView = 96,

            [Description("Create certificates")]
            CertificateCreate = 97,

            [Description("Edit certificates")]
            CertificateEdit = 98,

            [Description("Delete certificates")]
            CertificateDelete = 99,

            [Description("Export certificate private-keys")]
            CertificateExportPrivateKey = 100,

            [Description("Edit users")]
            UserEdit = 101,

            [Description("Configure server settings like Authentication, SMTP, and HTTP Security Headers")]
            ConfigureServer = 102,

            [Description("Edit feeds")]
            FeedEdit = 103,

            [Description("View the workers in worker pools")]
            WorkerView = 104,

            [Description("Edit workers and worker pools")]
            WorkerEdit = 105,

            [Description("Run background actions that don't require user principal")]
            RunSystem = 106,

            [Description("Edit spaces")]
            SpaceEdit = 107,

            [Description("View spaces")]
            SpaceView = 108,

            [Description("Delete spaces")]
            SpaceDelete = 109,

            [Description("Create spaces")]
            SpaceCreate = 110,

            [Description("Create/update custom package metadata")]
            PackageMetadataPush = 111
        }

        /// <summary>
        /// Shared by GetExistingRoles and UpdateRole so a role is read and written with the same
        /// converters. Written JSON then keeps the same encoding that was read.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        /// <summary>
        /// The order of steps matters. All roles are loaded before any update, so the reader from
        /// ExecuteReader has finished before UpdateJson calls begin. Only roles that actually
        /// change are written, and each one is written once.
        /// </summary>
        public override void Execute(IDbCommandExecutor commandExecutor, DbUp.Engine.Output.IUpgradeLog log)
        {
            log.LogInformation("-- User Roles GrantedSystemPermissions corrections --");

            // Materialised so the foreach and the final Count use the same snapshot of rows.
            var existingRoles = GetExistingRoles(commandExecutor).ToList();

            log.LogInformation("Starting cleanup");
            int repaired = 0;

            // Used by Except below. It holds the same four values the Any predicate tests for, so
            // every role picked for repair loses all of them.
            List<MigrationPermission> invalidPermissions = new List<MigrationPermission>
            {
                MigrationPermission.SubscriptionView,
                MigrationPermission.SubscriptionEdit,
                MigrationPermission.SubscriptionCreate,
                MigrationPermission.SubscriptionDelete,
            };

            // Each tuple is deconstructed into the row Id and the parsed role, and the role may be
            // null.
            foreach (var (id, role) in existingRoles)
            {
                // The null-conditional chain gives null when the role or its
                // GrantedSystemPermissions is null, and `== true` turns that into false, so such
                // rows are skipped and not written. GrantedSpacePermissions is never inspected or
                // changed.
                if (role?.GrantedSystemPermissions?.Any(p => p == MigrationPermission.SubscriptionEdit || p == MigrationPermission.SubscriptionCreate || p == MigrationPermission.SubscriptionView || p == MigrationPermission.SubscriptionDelete) == true)
                {
                    log.LogInformation($"modifying role with id: {id}.");
                    // Except is a set operation. It removes every listed permission and also drops
                    // duplicate entries, keeping the first occurrence of each in its original
                    // order. Example: [ProjectView, SubscriptionView, ProjectView, TeamView]
                    // becomes [ProjectView, TeamView].
                    role.GrantedSystemPermissions = role.GrantedSystemPermissions.Except(invalidPermissions).ToList();
                    // Writes the whole modified role object back under the same Id. Rows that were
                    // not matched are never written.
                    UpdateRole(id, role, commandExecutor);
                    // Counts one per rewritten role, not per removed permission. A role that loses
                    // all four still adds one.
                    repaired++;
                }
            }

            // Includes rows whose JSON parsed to null or had no system permissions. With 10 rows
            // and 3 fixed, the log lines read Checked 10 and Repaired 3.
            log.LogInformation($"Checked {existingRoles.Count} UserRoles.");
            log.LogInformation($"Repaired {repaired} UserRoles.");
        }

        /// <summary>
        /// Collects all rows inside the ExecuteReader callback and returns the filled list once the
        /// reader is done. Column 0 supplies the Id and column 2 the JSON. The Name column at index
        /// 1 is selected but not read.
        /// </summary>
        IEnumerable<(string Id, UserRoleJSON JSON)> GetExistingRoles(IDbCommandExecutor commandExecutor)
        {
            List<(string Id, UserRoleJSON JSON)> existingRoles = new List<(string Id, UserRoleJSON JSON)>();
            commandExecutor.ExecuteReader(@"SELECT [Id], [Name], [JSON]  FROM [dbo].[UserRole]",
                    reader =>
                    {
                        while (reader.Read())
                        {
                            // Each row becomes one tuple. JSON text of `null` deserializes to a
                            // null role, which Execute's null checks handle.
                            existingRoles.Add((reader.GetString(0), JsonConvert.DeserializeObject<UserRoleJSON>(reader.GetString(2), jsonSettings)));
                        }
                    });

            return existingRoles;
        }

        /// <summary>
        /// Serializes the full UserRoleJSON with the shared settings and passes the text to
        /// UpdateJson for the UserRole table and the given Id. The written JSON contains only the
        /// properties this class declares.
        /// </summary>
        void UpdateRole(string id, UserRoleJSON json, IDbCommandExecutor commandExecutor)
        {
            commandExecutor.UpdateJson("UserRole", id, JsonConvert.SerializeObject(json, jsonSettings));
        }

        /// <summary>
        /// Local mirror of the stored role JSON, limited to the fields this script reads or writes
        /// back. It uses MigrationPermission so the permission lists parse against the values
        /// defined above.
        /// </summary>
        class UserRoleJSON
        {
            public string? Description { get; set; }
            public List<MigrationPermission>? GrantedSpacePermissions { get; set; }
            /// <summary>
            /// Nullable because stored JSON may lack the property. A missing list is left null and
            /// the role is skipped rather than failing.
            /// </summary>
            public List<MigrationPermission>? GrantedSystemPermissions { get; set; }

            /// <summary>
            /// Non-nullable, so a role whose JSON lacks this field deserializes as false. If that
            /// role is repaired, it is written back with false.
            /// </summary>
            public bool CanBeDeleted { get; set; }
        }
    }
}
