/*
 * Moves the condition-expression property from the Octopus.Action key to the Octopus.Step key on
 * each step of deployment and runbook process documents. Rows are pre-filtered by a LIKE on the
 * legacy key and loaded fully. Each document's steps are then edited in place, and the whole JSON
 * is written back by a local query builder.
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
    public class Script0265FixStepsMissedByBugIn0263 : DbCommandExecutorUpgradeScript
    {
        const string DeploymentProcessTableName = "DeploymentProcess";
        const string RunbookProcessTableName = "RunbookProcess";

        private static string SelectSql(string tableName) => @$"
SELECT [Id], [JSON] FROM [dbo].[{tableName}]
WHERE [JSON] LIKE '%Octopus.Action.ConditionVariableExpression%'
";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            UpgradeProcesses(commandExecutor, DeploymentProcessTableName);
            UpgradeProcesses(commandExecutor, RunbookProcessTableName);
        }

        private void UpgradeProcesses(IDbCommandExecutor commandExecutor, string tableName)
        {
            var records = commandExecutor.Stream(SelectSql(tableName), record => new Record((string)record["Id"], JObject.Parse((string)record["JSON"])))
                .ToList();

            records.ForEach(role => UpgradeProcess(role, commandExecutor, tableName));
        }

        private void UpgradeProcess(Record record, IDbCommandExecutor commandExecutor, string tableName)
        {
            foreach (var step in record.Steps)
            {
                var properties = step["Properties"].Value<JObject>();
                // Only the step's own Properties are checked, not its actions'. When the key is
                // present, its value is copied to the new key, overwriting one already there, and
                // the old key is removed.
                if (properties.TryGetValue("Octopus.Action.ConditionVariableExpression", out var value))
                {
                    properties["Octopus.Step.ConditionVariableExpression"] = value;
                    properties.Remove("Octopus.Action.ConditionVariableExpression");
                }
            }

            // Every selected row is written back, including rows where no step held the key at
            // step level, such as a LIKE match that came only from an action.
            var (sql, parameters) = UpdateJsonQueryBuilder(record.Id, record.JSON.ToString(Formatting.None));
            commandExecutor.ExecuteNonQuery(sql, parameters);

            // @formatter:off
            (string, Dictionary<string, object>) UpdateJsonQueryBuilder(string id, string json)
            {
                var query = $"UPDATE [dbo].[{tableName}] SET [JSON] = @json WHERE [Id] = @id";
                var parameters = new Dictionary<string, object>
                {
                    {"json", json},
                    {"id", id}
                };

                return (query, parameters);
            }
            // @formatter:on
        }

        private class Record
        {
            public Record(string id, JObject json)
            {
                Id = id;
                JSON = json;
            }

            public string Id { get; }
            public JObject JSON { get; }
            /// <summary>
            /// A new list is built on each access, but the JObjects in it are the ones inside JSON,
            /// so edits to them land in the serialized document.
            /// </summary>
            public IList<JObject> Steps => JSON["Steps"].Value<JArray>().Cast<JObject>().ToList();
        }
    }
}
