/*
 * Gives each stored project JSON document a TenantedDeploymentMode value, taken from the legacy
 * RequireTenantedDeployment flag and the global multi-tenancy setting. Execute reads the
 * 'features' configuration once. It then passes every project row through
 * InitializeProjectSetting, which rewrites the JSON and saves it back with UpdateJson.
 */
using System.Data;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using DbUp.Engine.Output;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0060InitializeProjectTenantedDeploymentMode : DbCommandUpgradeScript
    {
        private const string FeaturesSelectQuery = @"SELECT JSON FROM [dbo].[Configuration] WHERE Id = 'features'";
        private const string ProjectSelectQuery = @"SELECT Id, JSON FROM [dbo].[Project]";
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var isMultiTenancyAlreadyEnabled = GetIsMultiTenancyAlreadyEnabled(commandFactory);

            foreach (var record in commandFactory.Execute(ProjectSelectQuery))
            {
                InitializeProjectSetting(record, commandFactory, isMultiTenancyAlreadyEnabled, log);
            }
        }

        bool GetIsMultiTenancyAlreadyEnabled(Func<IDbCommand> commandFactory)
        {
            // A missing 'features' row counts as multi-tenancy being disabled.
            var features = commandFactory.Execute(FeaturesSelectQuery).SingleOrDefault();

            if (features is null)
            {
                return false;
            }

            dynamic document = JsonConvert.DeserializeObject((string)features[0], jsonSettings)!;
            return (bool)document.IsMultiTenancyEnabled;
        }

        void InitializeProjectSetting(IReadOnlyList<object> record, Func<IDbCommand> commandFactory, bool isMultiTenancyAlreadyEnabled, IUpgradeLog log)
        {
            var projectId = (string)record[0];
            var json = (string)record[1];
            log.LogInformation($"Processing {projectId}");

            var updatedJson = InitializeProjectTenantedDeploymentMode(json, isMultiTenancyAlreadyEnabled);

            commandFactory.UpdateJson("Project", projectId, updatedJson);
        }

        protected string InitializeProjectTenantedDeploymentMode(string json, bool isMultiTenancyAlreadyEnabled)
        {
            dynamic document = JsonConvert.DeserializeObject(json, jsonSettings)!;

            // This checks only whether the key exists, so a project that already has the property
            // keeps its value even if that value is null, and a second run leaves migrated rows'
            // content unchanged.
            var isTenantedDeploymentModeDefined = ((Newtonsoft.Json.Linq.JObject)document).Property("TenantedDeploymentMode") != null;

            if (isTenantedDeploymentModeDefined)
            {
                // A defined document is still re-serialized, so its row is rewritten with the
                // upgrade serializer settings.
                return JsonConvert.SerializeObject(document, jsonSettings);
            }

            var defaultTenantedDeploymentMode = isMultiTenancyAlreadyEnabled ? TenantedDeploymentMode.TenantedOrUntenanted : TenantedDeploymentMode.Untenanted;
            // RequireTenantedDeployment true gives Tenanted. A false or absent flag gives
            // TenantedOrUntenanted when multi-tenancy was already enabled, and Untenanted
            // otherwise.
            var tenantedDeploymentMode = ((bool?)document.RequireTenantedDeployment).GetValueOrDefault() ? TenantedDeploymentMode.Tenanted : defaultTenantedDeploymentMode;
            document.TenantedDeploymentMode = tenantedDeploymentMode;
            // The legacy flag is dropped so only the new property describes the project's tenancy.
            document.Remove("RequireTenantedDeployment");

            return JsonConvert.SerializeObject(document, jsonSettings);
        }
    }
}
