/*
 * Adds RunbookEdit to every user role whose space permissions include ReleaseCreate. Rows are
 * selected with a text LIKE on ReleaseCreate and parsed into UserRoleData. Roles that already have
 * RunbookEdit are skipped. Each remaining role gets its permission array rewritten inside its
 * JSON, which is then written back by Id. The JSON string is the only state UserRoleData keeps,
 * and the permission property parses or rebuilds it on every access.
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

namespace Octopus.Core.UpgradeScripts;

public class Script0232AddRunbookEditPermissionsToBuiltInRoles : DbCommandExecutorUpgradeScript
{
    private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    /// <summary>
    /// A substring match can also hit other permission names that contain ReleaseCreate, which is
    /// why RoleNeedsUpgrading tests exact array elements.
    /// </summary>
    private const string SelectRolesSql = "SELECT Id, JSON from [dbo].[UserRole] WHERE JSON LIKE '%ReleaseCreate%'";

    public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
    {
        // The rows are fully listed before filtering and before any UPDATE runs, and the logged
        // count comes from that filtered list.
        var rolesToUpgrade = commandExecutor.Stream(SelectRolesSql, record => new UserRoleData((string)record["Id"], (string)record["JSON"], jsonSettings)).ToList()
            .Where(RoleNeedsUpgrading).ToList();
        var rolesToUpgradeCount = rolesToUpgrade.Count;
        log.LogInformation($"{rolesToUpgradeCount} User Roles with ReleaseCreate will be upgraded to include the RunbookEdit permission...");
        rolesToUpgrade.ForEach(role => UpgradeRole(role, commandExecutor));
        log.LogInformation($"{rolesToUpgradeCount} User Roles successfully upgraded to add the RunbookEdit permission");
    }

    bool RoleNeedsUpgrading(UserRoleData role)
    {
        return role.GrantedSpacePermissions.Contains("ReleaseCreate") &&
               !role.GrantedSpacePermissions.Contains("RunbookEdit");
    }

    void UpgradeRole(UserRoleData role, IDbCommandExecutor commandExecutor)
    {
        // For example, ["ReleaseCreate"] becomes ["ReleaseCreate","RunbookEdit"]; Union would not
        // add a second copy, and assigning the property refreshes Json before it is passed to
        // UpdateQuery.
        role.GrantedSpacePermissions = role.GrantedSpacePermissions.Union(new[] { "RunbookEdit" }).ToArray();
        var (query, parameters) = UpdateQuery(role.Id, role.Json);
        commandExecutor.ExecuteNonQuery(query, parameters);
    }

    static (string Query, IDictionary<string, object> UpdateParameters) UpdateQuery(string id, string json) =>
        ("UPDATE [dbo].[UserRole] SET [JSON] = @json WHERE [Id] = @id",
            new Dictionary<string, object>
            {
                ["json"] = json,
                ["id"] = id
            });

    class UserRoleData
    {
        readonly JsonSerializerSettings jsonSettings;

        public UserRoleData(string id, string json, JsonSerializerSettings jsonSettings)
        {
            this.jsonSettings = jsonSettings;
            Id = id;
            Json = json;
        }

        public string Id { get; }
        public string Json { get; private set; }

        /// <summary>
        /// The getter needs GrantedSpacePermissions to exist as a JSON array and drops null
        /// strings; the setter replaces only that property and keeps the rest of the parsed object.
        /// </summary>
        public string[] GrantedSpacePermissions
        {
            get => JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!["GrantedSpacePermissions"]!
                .Value<JArray>()!
                .Values<string>().WhereNotNull().ToArray();
            set
            {
                JObject remove = JsonConvert.DeserializeObject<JObject>(Json, jsonSettings)!;
                remove["GrantedSpacePermissions"] = new JArray(value);
                Json = JsonConvert.SerializeObject(remove, jsonSettings);
            }
        }
    }
}
