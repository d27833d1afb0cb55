/*
 * Restores access for teams, other than the built-in administrators and managers teams, that held
 * the system administrator or system manager role through a space-bound scoped user role. All
 * scoped user roles and user roles are read into memory first, so every later filter works on that
 * snapshot rather than on rows already updated. Each matching scoped role is copied with the same
 * team and scopes and inserted along with a space manager role id and the default space id. The
 * original row is then moved to system level by clearing its SpaceId. A second pass does the same
 * for any space-bound scoped role whose user role grants no space permissions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Microsoft.Data.SqlClient;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Newtonsoft.Json;

namespace Octopus.Core.UpgradeScripts;

public class Script0181AddSpaceManagerRoleToTeamsWhichHadHigherAccess : DbCommandExecutorUpgradeScript
{
    /// <summary>
    /// Teams with these ids are skipped even when they hold a system-level role.
    /// </summary>
    private const string OctopusAdministratorsTeamId = "teams-administrators";
    private const string OctopusManagersTeamId = "teams-managers";
    /// <summary>
    /// Scoped user roles whose UserRoleId is one of these two are the ones the first pass copies
    /// and moves to system level.
    /// </summary>
    const string SystemAdministratorId = "userroles-systemadministrator";
    const string SystemManagerId = "userroles-systemmanager";

    /// <summary>
    /// One settings instance both reads the JSON columns and writes the replacement JSON, so both
    /// sides use the same format.
    /// </summary>
    private static readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        var excludedTeams = new[]
        {
            OctopusAdministratorsTeamId,
            OctopusManagersTeamId
        };

        var systemLevelUserRoles = new[]
        {
            SystemAdministratorId,
            SystemManagerId
        };

        // Both reads happen before any insert or update, and ToList fixes the scoped roles, so
        // both passes below iterate the rows as they were before the upgrade.
        var existingScopedUserRoles = GetExistingScopedUserRoles(commandExecutor).ToList();
        var existingUserRoles = GetExistingUserRoles(commandExecutor);
        var defaultSpaceId = commandExecutor.GetDefaultSpaceId();

        log.LogInformation("-- Restoring existing access to teams which had Admin/Managers roles --");

        // A row qualifies only when its team is not excluded and its role is system administrator
        // or system manager. For example, a row for teams-7 with userroles-systemmanager
        // qualifies, while the same row for teams-managers does not.
        var scopedUserRolesForSystemAdminAndManager = existingScopedUserRoles
            .Where(sur => !excludedTeams.Contains(sur.TeamId) && systemLevelUserRoles.Contains(sur.UserRoleId))
            .ToList();
        var totalScopedUserRoleCount = scopedUserRolesForSystemAdminAndManager.Count;
        // The same count appears twice because every qualifying row is both updated and given
        // exactly one new companion row.
        log.LogInformation($"About to repair {totalScopedUserRoleCount} and create an additional {totalScopedUserRoleCount} corresponding scoped user roles");

        // This is the built-in space manager role id, kept unless some qualifying row carries
        // project, environment, tenant or project group scopes.
        var spaceManagerRoleId = "userroles-spacemanager";
        // This becomes true as soon as any one qualifying row has a non-empty scope list in its
        // JSON.
        var hasSpaceLevelScopesForSystemAdminOrManagerRoles = scopedUserRolesForSystemAdminAndManager.Any(s => s.ProjectIds.Any() ||
            s.EnvironmentIds.Any() ||
            s.TenantIds.Any() ||
            s.ProjectGroupIds.Any());

        if (hasSpaceLevelScopesForSystemAdminOrManagerRoles)
        {
            // Builds a role description from every MigrationPermission value except those flagged
            // as system-only. Only its granted space and system permission lists are used below.
            var spaceManagerBuiltInRole = new Script0177AddSystemToggleSupportToRoles.MigrationBuiltInRole("Space manager", null, Enum.GetValues(typeof(Script0177AddSystemToggleSupportToRoles.MigrationPermission)).Cast<Script0177AddSystemToggleSupportToRoles.MigrationPermission>().Where(x => !x.IsSystemPermissionOnly()).ToArray()){

                Description = "Space managers can do everything within the context of the space they own."
            };

            // CreateRole returns the new role's id, which replaces the built-in id for every
            // companion row inserted below, not only for the rows that have scopes.
            spaceManagerRoleId = Script0177AddSystemToggleSupportToRoles.CreateRole(new Script0177AddSystemToggleSupportToRoles.MigrationUserRole("Limited Space Manager")
            {
                GrantedSpacePermissions = spaceManagerBuiltInRole.GrantedSpacePermissions.ToList(),
                GrantedSystemPermissions = spaceManagerBuiltInRole.GrantedSystemPermissions.ToList(),
                Description =
                    "A legacy role to assist in migrating customers who had either a System Admin or System Manager setup with scoped restrictions"
            }, commandExecutor);
        }

        foreach (var sur in scopedUserRolesForSystemAdminAndManager)
        {
            // The copy keeps the original team, role id and all four scope lists. No Id is set
            // here.
            var secondSur = new Script0177AddSystemToggleSupportToRoles.MigrationScopedUserRole(sur.UserRoleId, sur.ProjectIds, sur.ProjectGroupIds, sur.EnvironmentIds, sur.TenantIds)
            {
                TeamId = sur.TeamId
            };

            // The companion is inserted before the original is changed, using the space manager
            // role id chosen above and the default space id.
            Script0177AddSystemToggleSupportToRoles.InsertScopedUserRoles(spaceManagerRoleId, secondSur, defaultSpaceId, commandExecutor);
            // Clears the original row's SpaceId so the system administrator or manager grant
            // applies at system level.
            CleanupExistingSurThatShouldBeSystemLevel(sur, commandExecutor);
        }

        log.LogInformation("About to tidy up scoped user roles that have roles with no space level permissions");

        // Roles whose GrantedSpacePermissions is null or empty count as system-only, including
        // roles that also grant no system permissions.
        var existingUserRolesWithSystemOnlyPermissions = existingUserRoles
            .Where(ur => ur.GrantedSpacePermissions == null || !ur.GrantedSpacePermissions.Any())
            .Select(ur => ur.Id)
            .ToList();

        //We also need to make sure if one of the Space user roles had Admin or Manager that we default it to have system level permissions.
        var scopedUserRolesWhichAreSystemLevelUserRolesAreSetAtASiteLevel = existingScopedUserRoles
            .Where(sur => existingUserRolesWithSystemOnlyPermissions.Contains(sur.UserRoleId) && sur.SpaceId is not null).ToList();

        // Rows moved in the first loop can match again here, because this filter reads the
        // snapshot. The update writes the same NULL SpaceId and the same JSON again, so those rows
        // end up unchanged.
        if (scopedUserRolesWhichAreSystemLevelUserRolesAreSetAtASiteLevel.Any())
        {
            log.LogInformation($"This affects {scopedUserRolesWhichAreSystemLevelUserRolesAreSetAtASiteLevel.Count} scoped user roles");

            foreach (var scopedUserRole in scopedUserRolesWhichAreSystemLevelUserRolesAreSetAtASiteLevel)
            {
                CleanupExistingSurThatShouldBeSystemLevel(scopedUserRole, commandExecutor);
            }
        }
        else
        {
            log.LogInformation("No system only roles were found that were at the space level. All good.");
        }

        // This count covers only the first loop, not the rows moved by the second pass.
        log.LogInformation($"Finished repairing {totalScopedUserRoleCount} scoped user roles.");
    }

    /// <summary>
    /// Reads every ScopedUserRole row into a list. The SELECT column order matches the ordinals 0
    /// to 4 used below.
    /// </summary>
    IEnumerable<Script0177AddSystemToggleSupportToRoles.MigrationScopedUserRole> GetExistingScopedUserRoles(IDbCommandExecutor commandExecutor)
    {
        var existingData = new List<Script0177AddSystemToggleSupportToRoles.MigrationScopedUserRole>();

        commandExecutor.ExecuteReader(
            "SELECT [Id], [TeamId], [UserRoleId], [SpaceId], [JSON]  FROM [dbo].[ScopedUserRole]", reader =>
            {
                while (reader.Read())
                {
                    // TeamId and JSON are read as strings, while UserRoleId and SpaceId turn NULL
                    // into null. Non-null SpaceId text goes through ToSpaceId.
                    existingData.Add(CreateExistingScopedUserRole(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        reader.IsDBNull(3) ? null : reader.GetString(3).ToSpaceId(),
                        JsonConvert.DeserializeObject<Script0177AddSystemToggleSupportToRoles.NewScopedUserRoleJson>(
                            reader.GetString(4), jsonSettings)));
                }
            });

        return existingData;
    }

    /// <summary>
    /// Loads every user role. Only the Id and the permission lists survive CreateExistingUserRole.
    /// </summary>
    IEnumerable<Script0177AddSystemToggleSupportToRoles.MigrationUserRole> GetExistingUserRoles(IDbCommandExecutor commandExecutor)
    {
        var existingData = new List<Script0177AddSystemToggleSupportToRoles.MigrationUserRole>();

        commandExecutor.ExecuteReader(
            "SELECT [Id], [JSON]  FROM [dbo].[UserRole]", reader =>
            {
                while (reader.Read())
                {
                    existingData.Add(CreateExistingUserRole(
                        reader.GetString(0),
                        JsonConvert.DeserializeObject<Script0177AddSystemToggleSupportToRoles.MigrationUserRole>(
                            reader.GetString(1), jsonSettings)));
                }
            });

        return existingData;
    }

    /// <summary>
    /// Sets SpaceId to NULL and replaces the JSON column with a newly serialized
    /// NewScopedUserRoleJson built only from the row's Id, not from the loaded scope lists.
    /// </summary>
    void CleanupExistingSurThatShouldBeSystemLevel(Script0177AddSystemToggleSupportToRoles.MigrationScopedUserRole sur, IDbCommandExecutor commandExecutor)
    {
        commandExecutor.ExecuteNonQuery(
            "UPDATE [dbo].[ScopedUserRole] SET    [SpaceId] = NULL,   [JSON] = @json WHERE [Id] = @id",
            new Dictionary<string, object>
            {
                { "id", sur.Id },
                { "json", JsonConvert.SerializeObject(new Script0177AddSystemToggleSupportToRoles.NewScopedUserRoleJson(sur.Id), jsonSettings) }
            }
        );
    }

    /// <summary>
    /// Combines the row's columns with the four scope lists taken from its deserialized JSON.
    /// </summary>
    static Script0177AddSystemToggleSupportToRoles.MigrationScopedUserRole CreateExistingScopedUserRole(string id, string teamId, string userRoleId, SpaceId spaceId, Script0177AddSystemToggleSupportToRoles.NewScopedUserRoleJson json)
    {
        return new Script0177AddSystemToggleSupportToRoles.MigrationScopedUserRole
        {
            Id = id,
            TeamId = teamId,
            UserRoleId = userRoleId,
            SpaceId = spaceId,
            ProjectIds = json.ProjectIds,
            EnvironmentIds = json.EnvironmentIds,
            TenantIds = json.TenantIds,
            ProjectGroupIds = json.ProjectGroupIds
        };
    }

    /// <summary>
    /// Keeps only the Id column and the two granted permission lists. The JSON's own Id and any
    /// other properties are not carried over.
    /// </summary>
    static Script0177AddSystemToggleSupportToRoles.MigrationUserRole CreateExistingUserRole(string id, Script0177AddSystemToggleSupportToRoles.MigrationUserRole json)
    {
        return new Script0177AddSystemToggleSupportToRoles.MigrationUserRole
        {
            Id = id,
            GrantedSpacePermissions = json.GrantedSpacePermissions,
            GrantedSystemPermissions = json.GrantedSystemPermissions,
        };
    }
}
