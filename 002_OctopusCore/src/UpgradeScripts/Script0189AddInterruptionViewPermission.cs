/*
 * Grants the InterruptionView space permission to user roles that hold
 * InterruptionViewSubmitResponsible but not InterruptionView. Execute reads candidate rows with a
 * coarse text query and wraps each row in UserRoleData. It keeps the roles that RoleNeedsUpgrading
 * accepts, and UpgradeRole appends the permission and writes the JSON back by Id. The only state
 * in UserRoleData is the JSON string: every read parses it again and every write replaces it.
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
    public class Script0189AddInterruptionViewPermission : DbCommandExecutorUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// LIKE matches raw text anywhere in the JSON, so it is only a prefilter;
        /// RoleNeedsUpgrading makes the exact check on the parsed array.
        /// </summary>
        const string SelectRolesSql = "SELECT Id, JSON from [dbo].[UserRole] WHERE JSON LIKE '%InterruptionViewSubmitResponsible%'";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // The first ToList drains the stream before any UPDATE runs. The second fixes the set,
            // so the logged count matches the roles that get updated.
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
            log.LogInformation($"{numberOfRolesToUpgrade} User Roles will be upgraded to include the InterruptionView permission...");

            rolesToMigrate.ForEach(
                role => UpgradeRole(role, commandExecutor));

            log.LogInformation($"{numberOfRolesToUpgrade} User Roles successfully upgraded to include the InterruptionView permission");
        }

        bool RoleNeedsUpgrading(UserRoleData role)
        {
            // Membership is exact and case-sensitive. ["InterruptionViewSubmitResponsible"]
            // qualifies, but a role that already has InterruptionView is skipped, so a rerun
            // changes nothing.
            return role.GrantedSpacePermissions.Contains("InterruptionViewSubmitResponsible") && !role.GrantedSpacePermissions.Contains("InterruptionView");
        }

        void UpgradeRole(UserRoleData role, IDbCommandExecutor commandExecutor)
        {
            var existingPermissions = role.GrantedSpacePermissions;
            // Concat cannot duplicate here because the filter excluded InterruptionView. The
            // setter rewrites Json before it is sent.
            role.GrantedSpacePermissions = existingPermissions.Concat(["InterruptionView"]).ToArray();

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
                // A missing GrantedSpacePermissions property gives an empty array, and null
                // entries are dropped.
                get => JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!["GrantedSpacePermissions"]?.Value<JArray>()?.Values<string>()?.WhereNotNull().ToArray() ?? [];
                set => Json = UpdateJson("GrantedSpacePermissions", value);
            }

            string UpdateJson(string propertyName, object? newValue)
            {
                JObject userRoleJsonObject = JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!;
                // The whole array is replaced with newValue's items, and other properties keep
                // their parsed values.
                userRoleJsonObject[propertyName] = new JArray(newValue!);
                return JsonConvert.SerializeObject(userRoleJsonObject, jsonSettings);
            }
        }
    }
}
