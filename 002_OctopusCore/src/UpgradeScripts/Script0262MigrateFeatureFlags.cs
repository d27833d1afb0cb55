/*
 * Replaces two legacy per-action boolean keys with entries in the comma-separated EnabledFeatures
 * property, across deployment and runbook processes. For each table, a LIKE filter finds rows
 * whose JSON mentions either legacy key, and those rows are loaded and parsed. UpgradeProcess then
 * walks every action of every step, rewrites its Properties in place and saves the whole document
 * back. The LIKE match only narrows the rows; the per-action key check decides what changes.
 */
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0262MigrateFeatureFlags : DbCommandExecutorUpgradeScript
    {
        const string DeploymentProcessTableName = "DeploymentProcess";
        const string RunbookProcessTableName = "RunbookProcess";

        const string LegacyConfigurationVariablesEnabledKey = "Octopus.Action.Package.JsonConfigurationVariablesEnabled";
        const string LegacySubstituteInFilesEnabledKey = "Octopus.Action.SubstituteInFiles.Enabled";
        const string EnabledFeaturesKey = "Octopus.Action.EnabledFeatures";
        const string ConfigurationVariablesFeatureEnabled = "Octopus.Features.JsonConfigurationVariables";
        const string SubstituteInFilesFeatureEnabled = "Octopus.Features.SubstituteInFiles";

        /// <summary>
        /// Each key is wrapped in double quotes, so only a quoted JSON name matches, not a longer
        /// key that merely starts with this text.
        /// </summary>
        private string SelectSql(string tableName) =>
            @$"SELECT Id, JSON from [dbo].[{tableName}] WHERE 
            JSON LIKE '%""{LegacyConfigurationVariablesEnabledKey}""%' OR 
            JSON LIKE '%""{LegacySubstituteInFilesEnabledKey}""%'";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            UpgradeProcesses(commandExecutor, DeploymentProcessTableName);
            UpgradeProcesses(commandExecutor, RunbookProcessTableName);
            
        }

        private void UpgradeProcesses(IDbCommandExecutor commandExecutor, string tableName) 
        {
        // ToList reads every matching row before any update for this table runs.
        var records = commandExecutor.Stream(SelectSql(tableName), record => new Record(
                    (string)record["Id"],
                    JObject.Parse((string)record["JSON"])))
                .ToList();

            records.ForEach(role => UpgradeProcess(role, commandExecutor, tableName));
        }

        private void UpgradeProcess(Record record, IDbCommandExecutor commandExecutor, string tableName)
        {
            foreach (var action in record.Actions)
            {
                var properties = action["Properties"].Value<JObject>();
                var jsonConfigVars = properties.ContainsKey(LegacyConfigurationVariablesEnabledKey);
                var subInFiles = properties.ContainsKey(LegacySubstituteInFilesEnabledKey);

                // Only the key's presence counts: its value, true or false, is never read, and the
                // key is removed either way.
                if (jsonConfigVars || subInFiles)
                {
                    // An existing EnabledFeatures value is split on commas, and without one the
                    // list starts empty; the Contains checks below keep a feature from being added
                    // twice.
                    var enabledFeatures = properties.TryGetValue(EnabledFeaturesKey, out var value)
                        ? ((string)value).Split(",").ToList()
                        : new List<string>();

                    if (jsonConfigVars)
                    {
                        if (!enabledFeatures.Contains(ConfigurationVariablesFeatureEnabled))
                        {
                            enabledFeatures.Add(ConfigurationVariablesFeatureEnabled);
                        }

                        properties.Remove(LegacyConfigurationVariablesEnabledKey);
                    }

                    if (subInFiles)
                    {
                        if (!enabledFeatures.Contains(SubstituteInFilesFeatureEnabled))
                        {
                            enabledFeatures.Add(SubstituteInFilesFeatureEnabled);
                        }

                        properties.Remove(LegacySubstituteInFilesEnabledKey);
                    }

                    // Worked example: EnabledFeatures "A" with both legacy keys present becomes
                    // "A,Octopus.Features.JsonConfigurationVariables,Octopus.Features.SubstituteInFiles".
                    properties[EnabledFeaturesKey] = string.Join(",", enabledFeatures);
                }
            }

            // The record is written back even when no action in it changed.
            var (sql, parameters) = UpdateJsonQueryBuilder(record.Id, record.JObject.ToString(Newtonsoft.Json.Formatting.None), tableName);
            commandExecutor.ExecuteNonQuery(sql, parameters);
        }
        /// <summary>
        /// tableName is interpolated into the SQL while the JSON and Id travel as parameters; the
        /// callers pass only the two table-name constants.
        /// </summary>
        private (string, Dictionary<string, object>) UpdateJsonQueryBuilder(string id, string json, string tableName)
        {
            // @formatter:off
            var query = $"UPDATE [dbo].[{tableName}] SET [JSON] = @json WHERE [Id] = @id";
            var parameters = new Dictionary<string, object>
            {
                {"json", json},
                {"id", id}
            };
            return (query, parameters);
            // @formatter:on
        }

        private class Record
        {
            public Record(string id, JObject jObject)
            {
                Id = id;
                JObject = jObject;
            }

            public string Id { get; }
            public JObject JObject { get; }
            /// <summary>
            /// Flattens every step's Actions array into one sequence in step order; the JObjects
            /// yielded are the live nodes inside JObject, so edits to them are serialized.
            /// </summary>
            public IEnumerable<JObject> Actions => JObject["Steps"].Value<JArray>().SelectMany(s => s["Actions"].Value<JArray>()).Cast<JObject>();

        }
    }
}
