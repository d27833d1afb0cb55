/*
 * Strips the ForcePackageRedeployment property from the JSON of every runbook run and writes each
 * document back. Each row is read into a RunbookRunRecord, edited in memory, and saved by its own
 * UPDATE keyed on Id.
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
    public class Script0224RemoveRunbookRunPackageDeploymentOption : DbCommandExecutorUpgradeScript
    {
        private const string SelectSql = "SELECT [Id], [JSON] from [dbo].[RunbookRun]";

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        private class RunbookRunRecord(string id, string json)
        {
            public string Id { get; } = id;

            public string Json { get; set; } = json;
        }

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // ToList reads every run before any UPDATE starts; the whole table is processed, with
            // no filter on whether the property exists.
            commandExecutor.Stream(SelectSql, record => new RunbookRunRecord((string)record["Id"], (string)record["JSON"]))
                .ToList()
                .ForEach(r => RemoveForcePackageRedeployment(r, commandExecutor));
        }

        private void RemoveForcePackageRedeployment(RunbookRunRecord runbookRun, IDbCommandExecutor commandExecutor)
        {
            var json = JsonConvert.DeserializeObject<JObject>(runbookRun.Json, jsonSettings);

            // Remove does nothing when the property is absent, yet the row is still rewritten
            // below, compacted by Formatting.None.
            json!.Remove("ForcePackageRedeployment");
            runbookRun.Json = json.ToString(Formatting.None);

            commandExecutor.ExecuteNonQuery("UPDATE [dbo].[RunbookRun] SET [JSON] = @json WHERE [Id] = @id",
                new Dictionary<string, object>
                {
                    { "json", runbookRun.Json }, { "id", runbookRun.Id }
                });
        }
    }
}
