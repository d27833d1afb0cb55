/*
 * Removes team ids that no longer exist in the Team table from the recipient lists of email
 * actions in every unfrozen deployment process. Execute loads all team ids once, then streams each
 * unfrozen DeploymentProcess row and passes its JSON to FixSteps. If FixSteps returns JSON,
 * Execute writes it back through UpdateJson. FixSteps walks each step's actions and hands the
 * Properties of email actions to CleanupNonExistantTeams, which edits them in place before the
 * whole document is reserialized.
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
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0107CleanupDeteledTeamsStillReferenced : DbCommandUpgradeScript
    {
        /// <summary>
        /// The IsFrozen = 0 filter excludes frozen processes, so they are never read or rewritten.
        /// </summary>
        const string SelectDeploymentProcessSql = "SELECT Id, JSON FROM [dbo].[DeploymentProcess] WHERE [IsFrozen] = 0";
        const string SelectExistingTeamsSql = "SELECT Id FROM [dbo].[Team]";
        /// <summary>
        /// Every row is parsed and reserialized with these same upgrade-script settings.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Cleaning up teams deleted, but not removed from deployment process steps");
            // The count only decides whether to log a warning about duration; every row is
            // processed either way.
            if (commandFactory.ExecuteScalar<int>("SELECT count(*) FROM DeploymentProcess") > 1000)
                log.LogInformation("You have many projects and releases, this may take some time");

            // Team ids are loaded once, before the scan, so every process is checked against the
            // same list.
            var existingTeams = GetExistingTeams(commandFactory);
            using (var command = commandFactory())
            {
                command.CommandText = SelectDeploymentProcessSql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        log.LogInformation("Processing " + id);
                        var json = reader.GetString(1);
                        var updatedJson = FixSteps(jsonSettings, existingTeams, json, log);
                        if (updatedJson != null)
                            commandFactory.UpdateJson("DeploymentProcess", id, updatedJson);
                    }
                }
            }
        }

        public static string FixSteps(JsonSerializerSettings jsonSettings, string[] existingTeams, string json, IUpgradeLog log)
        {
            // Parsed as dynamic so Steps, Actions, ActionType and Properties are resolved at run
            // time against the stored document.
            dynamic project = JsonConvert.DeserializeObject(json, jsonSettings);
            foreach (var targetStep in project.Steps)
            {
                foreach (var targetAction in targetStep.Actions)
                {
                    if (IsEmailStep(targetAction))
                        CleanupNonExistantTeams(existingTeams, (JObject)targetAction.Properties, log);
                }
            }

            return JsonConvert.SerializeObject(project, jsonSettings);
        }

        static bool IsEmailStep(dynamic action)
        {
            // Only an exact, case-sensitive match on Octopus.Email counts as an email action.
            return ((string)action.ActionType) == "Octopus.Email";
        }

        static void CleanupNonExistantTeams(string[] existingTeams, JObject properties, IUpgradeLog log)
        {
            if (properties["Octopus.Action.Email.ToTeamIds"] != null)
            {
                var teams = properties["Octopus.Action.Email.ToTeamIds"].ToString();
                // Intersect keeps the stored order and drops duplicates. For example,
                // "Teams-1,Teams-9,Teams-1" with only Teams-1 existing becomes "Teams-1". A list
                // that only has duplicates is also rewritten.
                var intersection = teams.Split(',').Intersect(existingTeams);
                var fixedTeamIds = string.Join(",", intersection);
                // The property is logged and reassigned only when the joined result differs from
                // the stored string.
                if (!teams.Equals(fixedTeamIds))
                {
                    log.LogInformation("The existing teams list was " + teams + " it was changed to " + fixedTeamIds);
                    properties["Octopus.Action.Email.ToTeamIds"] = fixedTeamIds;
                }
            }
        }

        string[] GetExistingTeams(Func<IDbCommand> commandFactory)
        {
            var teams = new List<string>();
            using (var command = commandFactory())
            {
                command.CommandText = SelectExistingTeamsSql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        teams.Add(reader.GetString(0));
                    }
                }

                return teams.ToArray();
            }
        }
    }
}
