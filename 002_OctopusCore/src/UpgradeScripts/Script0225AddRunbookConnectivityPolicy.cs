/*
 * Gives every runbook a ConnectivityPolicy object in its JSON, filled with fixed defaults, and
 * saves each document back by Id. Rows are loaded into RunbookRecord objects first and then
 * updated one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0225AddRunbookConnectivityPolicy : DbCommandExecutorUpgradeScript
    {
        private const string SelectSql = "SELECT [Id], [JSON] from [dbo].[Runbook]";

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        private class RunbookRecord(string id, string json)
        {
            public string Id { get; } = id;

            public string Json { get; set; } = json;
        }

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            commandExecutor.Stream(SelectSql, record => new RunbookRecord((string)record["Id"], (string)record["JSON"]))
                .ToList()
                .ForEach(r => AddConnectivityPolicy(r, commandExecutor));
        }

        private void AddConnectivityPolicy(RunbookRecord runbook, IDbCommandExecutor commandExecutor)
        {
            var json = JsonConvert.DeserializeObject<JObject>(runbook.Json, jsonSettings);
            // The assignment replaces any existing ConnectivityPolicy rather than merging with it.
            // The defaults skip no machines, require no target roles, allow runs with no targets
            // and keep unhealthy targets. A fresh object is parsed for each runbook.
            json!["ConnectivityPolicy"] = JObject.Parse("{\n    \"SkipMachineBehavior\": \"None\",\n    \"TargetRoles\": [],\n    \"AllowDeploymentsToNoTargets\": true,\n    \"ExcludeUnhealthyTargets\": false\n}");
            // Formatting.None stores the document compactly, with no indentation.
            runbook.Json = json.ToString(Formatting.None);

            commandExecutor.ExecuteNonQuery("UPDATE [dbo].[Runbook] SET [JSON] = @json WHERE [Id] = @id",
                new Dictionary<string, object>
                {
                    { "json", runbook.Json }, { "id", runbook.Id }
                });
        }
    }
}
