/*
 * Removes role ids with no matching UserRole row from the UserRoleIds list in each Team's JSON.
 * Execute loads every UserRole Id first, then streams Team rows, passes each JSON document through
 * FixTeams and writes the result back with UpdateJson. FixTeams deserializes to a dynamic object,
 * and CleanupNonExistantRoles replaces UserRoleIds in place. FixTeams then re-serializes the
 * object with the same settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using DbUp.Engine.Output;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// When a UserRole is deleted it was not being removed from the Team.UserRoleIds.
    ///
    /// This script will remove any roles that don't exist from Team.UserRoleIds
    /// </summary>
    public class Script0108CleanupDeteledRoleRealRun : DbCommandUpgradeScript
    {
        const string SelectTeamsSql = "SELECT Id, JSON FROM [dbo].[Team]";
        const string SelectExistingRolesSql = "SELECT Id FROM [dbo].[UserRole]";
        /// <summary>
        /// The same settings are used to deserialize and to serialize, so the rewritten JSON is
        /// produced the way it was read.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Cleaning up roles deleted, but not removed from teams");

            // Role ids are loaded before the team reader opens, so every team is compared against
            // the same set.
            var existingRoles = GetExistingRoles(commandFactory);

            using (var teamSelectCommand = commandFactory())
            {
                teamSelectCommand.CommandText = SelectTeamsSql;

                using (var teamReader = teamSelectCommand.ExecuteReader())
                {
                    while (teamReader.Read())
                    {
                        var projectId = teamReader.GetString(0);
                        log.LogInformation("Processing " + projectId);

                        var settings = teamReader.GetString(1);
                        var newSettings = FixTeams(jsonSettings, existingRoles, settings, log);
                        // FixTeams returns the re-serialized JSON whether or not a role was
                        // removed, so each team row reaching here is written back.
                        if (newSettings != null)
                        {
                            commandFactory.UpdateJson("Team", projectId, newSettings);
                        }
                    }
                }
            }
        }

        public static string FixTeams(JsonSerializerSettings jsonSettings, string[] existingRoles, string json, IUpgradeLog log)
        {
            dynamic settings = JsonConvert.DeserializeObject(json, jsonSettings);

            CleanupNonExistantRoles(jsonSettings, existingRoles, settings, log);

            return JsonConvert.SerializeObject(settings, jsonSettings);
        }

        static void CleanupNonExistantRoles(JsonSerializerSettings jsonSettings, string[] existingRoles, dynamic settings, IUpgradeLog log)
        {
            // Teams whose JSON has no UserRoleIds property keep their JSON content as it was.
            if (settings["UserRoleIds"] != null)
            {
                var existingTeamRoles = JsonConvert.DeserializeObject<string[]>(settings.UserRoleIds.ToString(), jsonSettings);
                var existing = string.Join(",", existingTeamRoles);

                // Intersect keeps the team's order and drops duplicates as well as unknown ids.
                // For example, team [r1, r2, r1] with roles [r1] gives existing "r1,r2,r1" and
                // found "r1", so the list is replaced by [r1].
                var filtered = Enumerable.Intersect(existingTeamRoles, existingRoles);
                var found = string.Join(",", filtered);

                if (!existing.Equals(found))
                {
                    log.LogInformation(string.Format("The existing roles list was {0} it was changed to {1}",
                                                        existing,
                                                        found));
                    settings["UserRoleIds"] = new JArray(filtered);
                }
            }
        }

        /// <summary>
        /// Reads the Id column of each UserRole row as a string. An empty table yields an empty
        /// array, which strips every id from teams that have any.
        /// </summary>
        string[] GetExistingRoles(Func<IDbCommand> commandFactory)
        {
            var existingRoles = new List<string>();
            using (var roleSelectCommand = commandFactory())
            {
                roleSelectCommand.CommandText = SelectExistingRolesSql;
                using (var roleReader = roleSelectCommand.ExecuteReader())
                {
                    while (roleReader.Read())
                    {
                        existingRoles.Add(roleReader.GetString(0));
                    }
                }

                return existingRoles.ToArray();
            }
        }
    }
}
