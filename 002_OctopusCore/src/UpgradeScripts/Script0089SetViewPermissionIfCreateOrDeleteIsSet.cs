/*
 * Walks every row of the UserRole table and, for each role whose JSON holds a GrantedPermissions
 * array, adds the matching View permission for each granted Edit, EditUnscoped or Delete
 * permission. Execute reads the rows, converts the array to the nested PermissionSnapshot enum,
 * and passes it to AddViewPermissionIfHaveMatchingEditOrDelete, which returns the enlarged set.
 * The enum serves as a fixed list of names: it decides which derived View names exist and gives
 * the order used to compare the old and new sets. A row is written back through UpdateJson only
 * when that comparison finds a difference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0089SetViewPermissionIfCreateOrDeleteIsSet : DbCommandUpgradeScript
{
    /// <summary>
    /// The same settings parse and re-serialize each row, so a rewritten row is serialized with the
    /// settings it was read with.
    /// </summary>
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
    /// <summary>
    /// Column order matters: Execute reads Id by ordinal 0 and JSON by ordinal 1.
    /// </summary>
    const string SelectTemplatesSql = @"SELECT Id, JSON FROM [dbo].[UserRole]";

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        using var cmd = commandFactory();
        cmd.CommandText = SelectTemplatesSql;
        using var reader = cmd.ExecuteReader();

        while (reader.Read())
        {
            var id = reader.GetString(0);
            log.LogInformation($"Processing {id}");
            // The cast requires each stored document to be a JSON object; a row holding an array
            // or scalar would throw an InvalidCastException out of Execute.
            var json = (JObject)JsonConvert.DeserializeObject(reader.GetString(1), jsonSettings);

            // Roles without a GrantedPermissions property are left untouched.
            if (json.TryGetValue("GrantedPermissions", out var grantedPermissions))
            {
                // Each stored name must match a PermissionSnapshot member for this conversion to
                // succeed.
                var original = grantedPermissions.ToObject<PermissionSnapshot[]>();
                var updated = AddViewPermissionIfHaveMatchingEditOrDelete(original);

                // Union in the helper puts derived View permissions before the originals, so both
                // arrays are sorted by enum value before comparing and order alone never causes a
                // write. A role listing a permission twice still compares as different, because
                // Union drops the repeat, and is rewritten without it.
                var originalSorted = original.OrderBy(x => x);
                var updatedSorted = updated.OrderBy(x => x);
                if (!originalSorted.SequenceEqual(updatedSorted))
                {
                    log.LogInformation($"Updating {id}");
                    // Stored as names through ToString, not as numbers, e.g.
                    // ["ProjectView","ProjectEdit"].
                    json["GrantedPermissions"] = JArray.FromObject(updated.Select(x => x.ToString()));

                    var newJson = JsonConvert.SerializeObject(json, jsonSettings);
                    // UpdateJson receives the table name, the row id and the whole new document,
                    // not just the changed array.
                    commandFactory.UpdateJson("UserRole", id, newJson);
                }
            }
        }
    }

    /// <summary>
    /// Example: {ProjectEdit, TenantDelete, TagSetEdit} returns those three plus ProjectView and
    /// TenantView; TagSetView is not a member, so TagSetEdit adds nothing. No Create suffix is
    /// matched, so Create permissions never add a View here.
    /// </summary>
    PermissionSnapshot[] AddViewPermissionIfHaveMatchingEditOrDelete(PermissionSnapshot[] permissions)
    {
        // For each permission whose name ends in suffix, strips the suffix, appends replaceWith,
        // and keeps the result only if Enum.IsDefined finds a member with exactly that name, which
        // is a case-sensitive match.
        IEnumerable<PermissionSnapshot> GetViewPermssionsMatchingSuffix(string suffix, string replaceWith)
        {
            return permissions
                .Select(permission => new { permission, permissionName = permission.ToString() })
                .Where(d => d.permissionName.EndsWith(suffix))
                .Select(e => new { e, viewPermissionName = e.permissionName[..^suffix.Length] + replaceWith })
                .Where(f => Enum.IsDefined(typeof(PermissionSnapshot), f.viewPermissionName))
                .Select(g => g.viewPermissionName.ToEnum<PermissionSnapshot>());
        }

        // Both Edit forms are needed: VariableEditUnscoped does not end in "Edit", so only the
        // "EditUnscoped" pass turns it into VariableViewUnscoped, while VariableEdit gives
        // VariableView.
        var viewPermissionsByEdit = GetViewPermssionsMatchingSuffix("Edit", "View")
            .Union(GetViewPermssionsMatchingSuffix("EditUnscoped", "ViewUnscoped"));
        var viewPermissionsByDelete = GetViewPermssionsMatchingSuffix("Delete", "View");
        // Union removes duplicates, so a View permission that is already granted, or is derived
        // twice (ProjectEdit and ProjectDelete both give ProjectView), appears once. An empty
        // input yields an empty array.
        return viewPermissionsByEdit.Union(viewPermissionsByDelete).Union(permissions).ToArray();
    }


    /// <summary>
    /// The integer values set the sort order for Execute's comparison, and the member names must
    /// match the strings stored in GrantedPermissions; this script never reads the Description
    /// texts.
    /// </summary>
    public enum PermissionSnapshot
    {
        /// <summary>
        /// None ends in no matched suffix, so it neither adds nor receives a derived permission.
        /// </summary>
        None = 0,

        [Description("Perform system-level configuration tasks and access control")]
        AdministerSystem = 1,

        [Description("Edit project details")]
        ProjectEdit = 2,

        [Description("View the details of projects")]
        ProjectView = 3,

        [Description("Create projects")]
        ProjectCreate = 4,

        [Description("Delete projects")]
        ProjectDelete = 5,

        [Description("View the deployment process associated with a project")]
        ProcessView = 6,

        [Description("Edit the deployment process associated with a project")]
        ProcessEdit = 7,

        [Description("Edit variables belonging to a project or library variable set")]
        VariableEdit = 8,

        /// <summary>
        /// Only the "EditUnscoped" pass matches this member; it maps to VariableViewUnscoped below.
        /// </summary>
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

        [Description("View release and deployment events")]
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

        [Description("View detailed information about the execution of a task, including the task log output")]
        TaskViewLog = 52,

        [Description("Explicitly create (run) server tasks")]
        TaskCreate = 53,

        [Description("Cancel server tasks")]
        TaskCancel = 54,

        [Description("Edit server tasks")]
        TaskEdit = 55,

        [Description("View interruptions generated during deployments")]
        InterruptionView = 56,

        [Description("Take responsibility for and submit interruptions generated during deployments")]
        InterruptionSubmit = 57,

        /// <summary>
        /// Ends in none of the suffixes, so it gains nothing and supplies nothing.
        /// </summary>
        [Description("Take responsibility for and submit interruptions generated during deployments when the user is in a designated responsible team")]
        InterruptionViewSubmitResponsible = 58,

        [Description("Push new packages to the built-in package repository")]
        BuiltInFeedPush = 59,

        /// <summary>
        /// The Push, Administer and Download feed permissions match no suffix, so FeedView is never
        /// derived from them.
        /// </summary>
        [Description("Replace or delete packages in the built-in package repository")]
        BuiltInFeedAdminister = 60,

        [Description("Retrieve the contents of packages in the built-in package repository")]
        BuiltInFeedDownload = 61,

        [Description("View step templates")]
        ActionTemplateView = 62,

        [Description("Create step templates")]
        ActionTemplateCreate = 63,

        [Description("Edit step templates")]
        ActionTemplateEdit = 64,

        [Description("Delete step templates")]
        ActionTemplateDelete = 65,

        [Description("Create lifecycles")]
        LifecycleCreate = 66,

        [Description("View lifecycles")]
        LifecycleView = 67,

        [Description("Edit lifecycles")]
        LifecycleEdit = 68,

        [Description("Delete lifecycles")]
        LifecycleDelete = 69,

        [Description("View accounts")]
        AccountView = 70,

        [Description("Edit accounts")]
        AccountEdit = 71,

        [Description("Create accounts")]
        AccountCreate = 72,

        [Description("Delete accounts")]
        AccountDelete = 73,

        [Description("View audit logs")]
        AuditView = 74,

        [Description("Create tenants")]
        TenantCreate = 75,

        [Description("Edit tenants")]
        TenantEdit = 76,

        [Description("View tenants")]
        TenantView = 77,

        [Description("Delete tenants")]
        TenantDelete = 78,

        /// <summary>
        /// No TagSetView member exists, so TagSetEdit and TagSetDelete fail the IsDefined check and
        /// add nothing.
        /// </summary>
        [Description("Create tag sets")]
        TagSetCreate = 79,

        [Description("Edit tag sets")]
        TagSetEdit = 80,

        [Description("Delete tag sets")]
        TagSetDelete = 81,

        [Description("Create health check policies")]
        MachinePolicyCreate = 82,

        [Description("View health check policies")]
        MachinePolicyView = 83,

        [Description("Edit health check policies")]
        MachinePolicyEdit = 84,

        [Description("Delete health check policies")]
        MachinePolicyDelete = 85,

        [Description("Create proxies")]
        ProxyCreate = 86,

        [Description("View proxies")]
        ProxyView = 87,

        [Description("Edit proxies")]
        ProxyEdit = 88,

        [Description("Delete proxies")]
        ProxyDelete = 89,

        [Description("Create subscriptions")]
        SubscriptionCreate = 90,

        [Description("View subscriptions")]
        SubscriptionView = 91,

        [Description("Edit subscriptions")]
        SubscriptionEdit = 92,

        [Description("Delete subscriptions")]
        SubscriptionDelete = 93,

        [Description("Create triggers")]
        TriggerCreate = 94,

        [Description("View triggers")]
        TriggerView = 95,

        [Description("Edit triggers")]
        TriggerEdit = 96,

        [Description("Delete triggers")]
        TriggerDelete = 97,

        [Description("View certificates")]
        CertificateView = 98,

        [Description("Create certificates")]
        CertificateCreate = 99,

        [Description("Edit certificates")]
        CertificateEdit = 100,

        [Description("Delete certificates")]
        CertificateDelete = 101,

        /// <summary>
        /// Matches no suffix; CertificateEdit and CertificateDelete both map to CertificateView,
        /// which Union keeps once.
        /// </summary>
        [Description("Export certificate private-keys")]
        CertificateExportPrivateKey = 102,
    }
}
