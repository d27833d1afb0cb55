/*
 * Fills the TriggerActionType column of every project trigger with the short class name taken from
 * the Action.$type value in its JSON. Execute loads all trigger rows first, then runs one UPDATE
 * per row with no skip path, so every trigger is rewritten.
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
    public class Script0223FillTriggerActionTypeInProjectTrigger : DbCommandExecutorUpgradeScript
    {
        private const string SelectProjectTriggers = "SELECT Id, JSON from [dbo].[ProjectTrigger]";
        private const string UpdateProjectTriggerSql = "UPDATE [dbo].[ProjectTrigger] SET [TriggerActionType] = @triggerActionType WHERE [Id] = @projectTriggerId";

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            var projectTriggers = commandExecutor.Stream(SelectProjectTriggers, record => new ProjectTriggerData((string)record["Id"], (string)record["JSON"], jsonSettings)).ToList();
            foreach (var projectTrigger in projectTriggers)
            {
                commandExecutor.ExecuteNonQuery(
                    UpdateProjectTriggerSql, new Dictionary<string, object> { { "projectTriggerId", projectTrigger.Id }, { "triggerActionType", projectTrigger.GetActionType() } });
            }
        }

        internal class ProjectTriggerData(string id, string json, JsonSerializerSettings jsonSerializerSettings)
        {
            public string Id { get; } = id;

            /// <summary>
            /// Resolves the $type string with Type.GetType and returns only its Name, so an
            /// assembly-qualified value such as "Ns.Foo, Asm" becomes "Foo". A missing Action or
            /// $type, or a type that cannot be loaded, makes this throw and stops the script.
            /// </summary>
            public string GetActionType()
            {
                var jObject = JsonConvert.DeserializeObject<JObject>(json, jsonSerializerSettings);
                var type = Type.GetType(jObject!["Action"]!["$type"]!.ToString());
                return type!.Name;
            }
        }
    }
}
