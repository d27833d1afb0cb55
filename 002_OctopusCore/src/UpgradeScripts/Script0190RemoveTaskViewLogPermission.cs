/*
 * Strips the TaskViewLog permission from the space and system permission arrays of every stored
 * user role. Execute selects rows whose raw JSON mentions TaskViewLog and wraps each in
 * UserRoleData. RoleNeedsUpgrading keeps roles where either parsed array contains the exact name,
 * and UpgradeRole filters both arrays and writes the JSON back by Id. UserRoleData keeps only the
 * JSON string, so each property read parses the latest text and each assignment reserializes it.
 * The two arrays must therefore be updated one after the other against the same evolving string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.CoreUtilities.Extensions;
using DbUp.Engine.Output;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0190RemoveTaskViewLogPermission : DbCommandExecutorUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// A text match can hit other permission names or fields that contain this substring, so it
        /// only narrows the rows to parse.
        /// </summary>
        const string SelectRolesSql = "SELECT Id, JSON from [dbo].[UserRole] WHERE JSON LIKE '%TaskViewLog%'";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // All rows are read into memory before any filtering or UPDATE. The filtered list is
            // materialised once, so both log lines report the same count.
            var rolesToMigrate = commandExecutor.Stream(
                    SelectRolesSql,
                    record => new UserRoleData(
                        (string)record["Id"],
                        (string)record["JSON"],
                        jsonSettings))
                .ToList()
                .Where(RoleNeedsUpgrading)
                .ToList();

            var numberOfRolesToUpgrade = rolesToMigrate.Count;
            log.LogInformation($"{numberOfRolesToUpgrade} User Roles will be upgraded to remove the TaskViewLog permission...");

            rolesToMigrate.ForEach(
                role => UpgradeRole(role, commandExecutor));

            log.LogInformation($"{numberOfRolesToUpgrade} User Roles successfully upgraded to remove the TaskViewLog permission");
        }

        bool RoleNeedsUpgrading(UserRoleData role)
        {
            // A role qualifies if either array holds the exact, case-sensitive name. Roles with
            // neither are left untouched.
            return role.GrantedSpacePermissions.Contains("TaskViewLog") || role.GrantedSystemPermissions.Contains("TaskViewLog");
        }

        void UpgradeRole(UserRoleData role, IDbCommandExecutor commandExecutor)
        {
            var existingSpacePermissions = role.GrantedSpacePermissions;
            // Every copy is removed, not just the first. Example:
            // ["TaskViewLog","ProjectView","TaskViewLog"] becomes ["ProjectView"].
            role.GrantedSpacePermissions = existingSpacePermissions.Where(p => !string.Equals(p, "TaskViewLog")).ToArray();

            // This reads the Json that the space setter just produced, so the space change is
            // kept. If GrantedSystemPermissions was absent, the getter returns empty and the
            // setter then adds it as an empty array.
            var existingSystemPermissions = role.GrantedSystemPermissions;
            role.GrantedSystemPermissions = existingSystemPermissions.Where(p => !string.Equals(p, "TaskViewLog")).ToArray();

            // The Json sent here carries both filtered arrays.
            var (query, parameters) = UpdateUserRoleSql(role.Id, role.Json);

            commandExecutor.ExecuteNonQuery(
                query,
                parameters);
        }

        static (string Query, IDictionary<string, object> Parameters) UpdateUserRoleSql(string id, string json)
        {
            var query = "UPDATE [dbo].[UserRole] SET [JSON] = @json WHERE [Id] = @id";
            var parameters = new Dictionary<string, object>
            {
                { "json", json },
                { "id", id }
            };

            return (query, parameters);
        }

        class UserRoleData
        {
            readonly JsonSerializerSettings jsonSettings;

            public UserRoleData(string id, string json, JsonSerializerSettings jsonSettings)
            {
                this.jsonSettings = jsonSettings;
                this.Id = id;
                this.Json = json;
            }

            public string Id { get; }
            public string Json { get; private set; }

            public string[] GrantedSpacePermissions
            {
                get => JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!["GrantedSpacePermissions"]?.Value<JArray>()?.Values<string>()?.WhereNotNull().ToArray() ?? [];
                set => Json = UpdateJson("GrantedSpacePermissions", value);
            }

            public string[] GrantedSystemPermissions
            {
                // A missing property yields an empty array, and null entries are skipped.
                get => JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!["GrantedSystemPermissions"]?.Value<JArray>()?.Values<string>()?.WhereNotNull().ToArray() ?? [];
                set => Json = UpdateJson("GrantedSystemPermissions", value);
            }

            string UpdateJson(string propertyName, object? newValue)
            {
                JObject userRoleJsonObject = JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!;
                // The named property is replaced with an array of the given values, and the rest
                // of the role JSON is reserialized unchanged apart from the settings.
                userRoleJsonObject[propertyName] = new JArray(newValue!);
                return JsonConvert.SerializeObject(userRoleJsonObject, jsonSettings);
            }
        }
    }
}
