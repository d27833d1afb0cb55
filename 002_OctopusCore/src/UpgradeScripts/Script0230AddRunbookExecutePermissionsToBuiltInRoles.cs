/*
 * Grants RunbookRunCreate to every user role whose space permissions include DeploymentCreate but
 * not yet RunbookRunCreate. Execute narrows the candidates with a text LIKE query and confirms
 * each one by parsing its permission array through UserRoleData. It then logs the count and
 * rewrites each qualifying role's JSON by Id.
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
    public class Script0230AddRunbookExecutePermissionsToBuiltInRoles : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// The LIKE match is only textual and can hit the word anywhere in the document, so
        /// RoleNeedsUpgrading re-checks the actual array.
        /// </summary>
        private const string SelectRolesSql = "SELECT Id, JSON from [dbo].[UserRole] WHERE JSON LIKE '%DeploymentCreate%'";

        private class UserRoleData(string id, string json, JsonSerializerSettings jsonSettings)
        {
            public string Id { get; } = id;

            /// <summary>
            /// Each get parses Json anew and drops null entries, and throws when
            /// GrantedSpacePermissions is missing. Each set replaces the array and reserializes, so
            /// Json always reflects the last assignment.
            /// </summary>
            public string[] GrantedSpacePermissions
            {
                // ToArray to workaround JArray.Values<> being lazily evaluated
                get => JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!["GrantedSpacePermissions"]!.Value<JArray>()!.Values<string>().WhereNotNull().ToArray()!;
                set
                {
                    var json = JsonConvert.DeserializeObject<JObject>(Json, jsonSettings);
                    json!["GrantedSpacePermissions"] = new JArray(value);
                    Json = JsonConvert.SerializeObject(json, jsonSettings);
                }
            }

            public string Json { get; private set; } = json;
        }

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            var rolesWithDeploymentCreate = commandExecutor.Stream(SelectRolesSql, record => new UserRoleData((string)record["Id"], (string)record["JSON"], jsonSettings)).ToList()
                .Where(RoleNeedsUpgrading)
                .ToList();

            var upgradeCount = rolesWithDeploymentCreate.Count;
            log.LogInformation($"{upgradeCount} User Roles with DeploymentCreate will be upgraded to include the RunbookRunCreate permission...");

            rolesWithDeploymentCreate.ForEach(role => UpgradeRole(role, commandExecutor));

            // This line is reached only if every UPDATE completed, because an exception from any
            // one of them stops the loop.
            log.LogInformation($"{upgradeCount} User Roles successfully upgraded to add the RunbookRunCreate permission");
        }

        private bool RoleNeedsUpgrading(UserRoleData role)
        {
            // Roles that already hold RunbookRunCreate are excluded, so running the script again
            // changes nothing.
            return role.GrantedSpacePermissions.Contains("DeploymentCreate") && !role.GrantedSpacePermissions.Contains("RunbookRunCreate");
        }

        private void UpgradeRole(UserRoleData role, IDbCommandExecutor commandExecutor)
        {
            // Union keeps the existing order, removes duplicates and appends the new entry. For
            // example, [DeploymentCreate, ProjectView] becomes [DeploymentCreate, ProjectView,
            // RunbookRunCreate].
            role.GrantedSpacePermissions = role.GrantedSpacePermissions.Union(["RunbookRunCreate"]).ToArray();

            commandExecutor.ExecuteNonQuery("UPDATE [dbo].[UserRole] SET [JSON] = @json WHERE [Id] = @id",
                new Dictionary<string, object>
                {
                    { "json", role.Json },
                    { "id", role.Id }
                });
        }
    }
}
