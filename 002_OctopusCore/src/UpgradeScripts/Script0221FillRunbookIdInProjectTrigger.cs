/*
 * Copies each project trigger's Action.RunbookId from its stored JSON document into the table's
 * RunbookId column. Execute reads every trigger row into a ProjectTriggerData object, asks each
 * one for the id, and issues one UPDATE per trigger that has an id; triggers without one keep
 * their column untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0221FillRunbookIdInProjectTrigger : DbCommandExecutorUpgradeScript
    {
        private const string SelectProjectTriggers = "SELECT Id, JSON from [dbo].[ProjectTrigger]";
        private const string UpdateProjectTriggerSql = "UPDATE [dbo].[ProjectTrigger] SET [RunbookId] = @runbookId WHERE [Id] = @projectTriggerId";

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // ToList reads all rows into memory before the first UPDATE is issued.
            var projectTriggers = commandExecutor.Stream(SelectProjectTriggers, record => new ProjectTriggerData((string)record["Id"], (string)record["JSON"], jsonSettings)).ToList();

            foreach (var projectTrigger in projectTriggers)
            {
                var runbookId = projectTrigger.GetRunbookId();
                // A null id means the JSON had no Action object or no RunbookId inside it, so the
                // row is skipped.
                if (runbookId != null)
                {
                    commandExecutor.ExecuteNonQuery(
                        UpdateProjectTriggerSql, new Dictionary<string, object> { { "projectTriggerId", projectTrigger.Id }, { "runbookId", runbookId } });
                }
            }
        }

        internal class ProjectTriggerData(string id, string json, JsonSerializerSettings jsonSerializerSettings)
        {
            public string Id { get; } = id;

            /// <summary>
            /// Parses the JSON on each call; the null-conditional chain returns null rather than
            /// throwing when the document, Action or RunbookId is absent.
            /// </summary>
            public string? GetRunbookId()
            {
                var jObject = JsonConvert.DeserializeObject<JObject>(json, jsonSerializerSettings);
                return jObject?["Action"]?["RunbookId"]?.ToString();
            }
        }
    }
}
