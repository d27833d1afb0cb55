/*
 * Adds the RunbookEdit space permission to each user role that holds ProcessEdit but lacks
 * RunbookEdit, by editing the permission array inside the role's stored JSON. Rows are preselected
 * with a LIKE on the raw JSON and all loaded into UserRoleData wrappers. RoleNeedsUpgrading then
 * filters them on the parsed array. For each remaining role, UpgradeRole sets the new array, which
 * rewrites the wrapper's Json. It then passes that updated Json to PrepareUpdateQuery and executes
 * the resulting UPDATE. The wrapper keeps the JSON string as its single source of truth, and every
 * permission read or write goes through a fresh parse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0212AddRunbookEditPermissionsToBuiltInRoles : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// A text match on ProcessEdit anywhere in the document; it can include roles that fail the
        /// exact array check below.
        /// </summary>
        const string SelectRolesSql = "SELECT Id, JSON from [dbo].[UserRole] WHERE JSON LIKE '%ProcessEdit%'";
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // The whole result is materialized before the first UPDATE runs.
            var allUserRoles = commandExecutor.Stream(SelectRolesSql,
                    record => new UserRoleData(
                        (string)record["Id"],
                        ((string)record["JSON"])!,
                        jsonSettings
                    ))
                .ToList();
            
            var rolesNeedingUpgrading = allUserRoles
                .Where(RoleNeedsUpgrading)
                .ToList();

            var rolesRequiringUpgrade = rolesNeedingUpgrading.Count;
            log.LogInformation($"{rolesRequiringUpgrade} User Roles with ProcessEdit will be upgraded to include the RunbookEdit permission...");
            rolesNeedingUpgrading.ForEach(role => UpgradeRole(role, commandExecutor));
            log.LogInformation($"{rolesRequiringUpgrade} User Roles successfully upgraded to add the RunbookEdit permission");
        }

        /// <summary>
        /// Requires exact array entries; roles already carrying RunbookEdit are left alone, so
        /// running the script twice has no further effect.
        /// </summary>
        bool RoleNeedsUpgrading(UserRoleData role) => role.GrantedSpacePermissions.Contains("ProcessEdit") && !role.GrantedSpacePermissions.Contains("RunbookEdit");

        void UpgradeRole(UserRoleData role, IDbCommandExecutor commandExecutor)
        {
            // For ["ProcessEdit","ProcessView"], Union yields
            // ["ProcessEdit","ProcessView","RunbookEdit"]; an entry already present would not be
            // duplicated.
            role.GrantedSpacePermissions = role.GrantedSpacePermissions.Union(new[]{"RunbookEdit"}).ToArray();
            var (sql, parameters) = PrepareUpdateQuery(id: role.Id, json: role.Json);
            commandExecutor.ExecuteNonQuery(sql, parameters);
        }

        internal static (string query, IDictionary<string,object> parameters) PrepareUpdateQuery(string id, string json) =>
            ("UPDATE [dbo].[UserRole] SET [JSON] = @json WHERE [Id] = @id", new Dictionary<string, object>{{"json", json}, {"id", id}});

        private class UserRoleData
        {
            private readonly JsonSerializerSettings jsonSettings;

            public UserRoleData(string id, string json, JsonSerializerSettings jsonSettings)
            {
                this.jsonSettings = jsonSettings;
                Id = id;
                Json = json;
            }

            public string Id { get; }
            public string Json { get; private set; }

            public string[] GrantedSpacePermissions
            {
                get
                {
                    var rawJsonObject = JsonConvert.DeserializeObject<JObject>(Json, jsonSettings);
                    // Fresh parse on each access; null array entries are filtered out.
                    return rawJsonObject!.Value<JArray>("GrantedSpacePermissions")!.Values<string>().WhereNotNull().ToArray();
                }
                set
                {
                    var rawJsonObject = JsonConvert.DeserializeObject<JObject>(Json, jsonSettings);
                    // Replaces just the GrantedSpacePermissions array and reserializes the whole
                    // object back into Json.
                    rawJsonObject!["GrantedSpacePermissions"] = new JArray(value);
                    Json = JsonConvert.SerializeObject(rawJsonObject, jsonSettings);
                }
            }
        }
    }
}
