/*
 * Gives PackageMetadataPush to each user role that already holds BuiltInFeedPush in its space
 * permissions and lacks PackageMetadataPush. Execute loads rows whose JSON text mentions
 * BuiltInFeedPush, parses each through UserRoleData, and keeps roles that RoleNeedsUpgrading
 * accepts. UpgradeRole merges in the new permission and writes the JSON back by Id. UserRoleData's
 * only state is the JSON string, which is parsed on every read and replaced on every write.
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
    public class Script0192AddPackageMetadataPushPermission : DbCommandExecutorUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// This is a raw substring test, so the exact check is made later on the parsed array.
        /// </summary>
        const string SelectRolesSql = "SELECT Id, JSON from [dbo].[UserRole] WHERE JSON LIKE '%BuiltInFeedPush%'";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // The rows are fully read before filtering or updates begin. The filtered list is
            // fixed, so the logged count equals the roles updated.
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
            log.LogInformation($"{numberOfRolesToUpgrade} User Roles with BuiltInFeedPush will be upgraded to include the PackageMetadataPush permission...");

            rolesToMigrate.ForEach(
                role => UpgradeRole(role, commandExecutor));

            log.LogInformation($"{numberOfRolesToUpgrade} User Roles successfully upgraded to add the PackageMetadataPush permission");
        }

        bool RoleNeedsUpgrading(UserRoleData role)
        {
            // Exact, case-sensitive membership: ["BuiltInFeedPush"] qualifies, but a role that
            // already has PackageMetadataPush is skipped, so a rerun is a no-op.
            return role.GrantedSpacePermissions.Contains("BuiltInFeedPush") && !role.GrantedSpacePermissions.Contains("PackageMetadataPush");
        }

        void UpgradeRole(UserRoleData role, IDbCommandExecutor commandExecutor)
        {
            // Union keeps existing order, appends PackageMetadataPush, and also collapses any
            // duplicate entries already in the array. Example:
            // ["BuiltInFeedPush","BuiltInFeedPush"] becomes
            // ["BuiltInFeedPush","PackageMetadataPush"].
            role.GrantedSpacePermissions = role.GrantedSpacePermissions.Union(["PackageMetadataPush"]).ToArray();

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
                // The null-forgiving chain relies on each selected role having a
                // GrantedSpacePermissions array, and null entries are still dropped.
                get => JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!["GrantedSpacePermissions"]!.Value<JArray>()!.Values<string>().WhereNotNull().ToArray();
                set => Json = UpdateJson("GrantedSpacePermissions", value);
            }

            string UpdateJson(string propertyName, object? newValue)
            {
                JObject userRoleJsonObject = JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!;
                // The setter's values fully replace the stored array, and other properties are
                // reserialized as parsed.
                userRoleJsonObject[propertyName] = new JArray(newValue!);
                return JsonConvert.SerializeObject(userRoleJsonObject, jsonSettings);
            }
        }
    }
}
