/*
 * Adds a MultiTenancyMode property to each runbook's JSON, copied from the TenantedDeploymentMode
 * of the project that owns it. Execute first builds an Id-keyed lookup of only those projects that
 * own at least one runbook. It then streams all runbooks and, for each one, looks up the project,
 * patches the JSON and writes it back by Id.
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
    public class Script0226AddRunbookMultiTenancy : DbCommandExecutorUpgradeScript
    {
        private const string SelectProjectSql = "SELECT [Id], [JSON] from [dbo].[Project] WHERE [Id] IN (SELECT DISTINCT [ProjectId] FROM [dbo].[Runbook])";
        private const string SelectRunbookSql = "SELECT [Id], [ProjectId], [JSON] from [dbo].[Runbook]";

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        private class RunbookRecord(string id, string projectId, string json)
        {
            public string Id { get; } = id;

            public string ProjectId { get; } = projectId;

            public string Json { get; set; } = json;
        }

        private class ProjectRecord(string id, string tenantedDeploymentMode)
        {
            public string Id { get; } = id;

            public string TenantedDeploymentMode { get; } = tenantedDeploymentMode;
        }

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // ToDictionary throws if two project rows share an Id. A project JSON without
            // TenantedDeploymentMode also throws inside ReadTenantedDeploymentMode.
            var projects = commandExecutor.Stream(SelectProjectSql, r => new ProjectRecord((string)r["Id"], ReadTenantedDeploymentMode((string)r["JSON"]))).ToDictionary(p => p.Id);
            commandExecutor.Stream(SelectRunbookSql, record => new RunbookRecord((string)record["Id"], (string)record["ProjectId"], (string)record["JSON"])).ToList()
                .ForEach(r => CopyMultiTenancyModelFromProject(projects, r, commandExecutor));
        }

        private string ReadTenantedDeploymentMode(string projectJson)
        {
            var json = JsonConvert.DeserializeObject<JObject>(projectJson, jsonSettings);
            return json!["TenantedDeploymentMode"]!.Value<string>()!;
        }

        private void CopyMultiTenancyModelFromProject(IDictionary<string, ProjectRecord> projects, RunbookRecord runbook, IDbCommandExecutor commandExecutor)
        {
            // UpdateJson reads this outer variable, not the local of the same name inside
            // GetMultiTenancyMode.
            var projectMultiTenancyMode = GetMultiTenancyMode();

            string GetMultiTenancyMode()
            {
                // A runbook whose ProjectId has no entry in the lookup falls back to Untenanted;
                // otherwise a project whose mode is "Tenanted" gives its runbooks that same
                // string.
                var projectMultiTenancyMode = "Untenanted";
                if (projects.TryGetValue(runbook.ProjectId, out var t)) projectMultiTenancyMode = t.TenantedDeploymentMode;
                return projectMultiTenancyMode;
            }

            void UpdateJson()
            {
                var json = JsonConvert.DeserializeObject<JObject>(runbook.Json, jsonSettings);
                // Overwrites any existing MultiTenancyMode, and Formatting.None then stores the
                // result compactly.
                json!["MultiTenancyMode"] = projectMultiTenancyMode;
                runbook.Json = json.ToString(Formatting.None);
            }

            UpdateJson();

            // One UPDATE runs per runbook, so every runbook row is rewritten, including those that
            // fell back to Untenanted.
            commandExecutor.ExecuteNonQuery("UPDATE [dbo].[Runbook] SET [JSON] = @json WHERE [Id] = @id",
                new Dictionary<string, object>
                {
                    { "json", runbook.Json }, { "id", runbook.Id }
                });
        }
    }
}
