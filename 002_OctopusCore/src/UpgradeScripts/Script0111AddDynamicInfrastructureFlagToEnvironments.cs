/*
 * Sets AllowDynamicInfrastructure to false on every DeploymentEnvironment row. Each document is
 * read into a class with three properties and written back from it, so only Description,
 * UseGuidedFailure and AllowDynamicInfrastructure remain in the saved JSON.
 */
using System;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0111AddDynamicInfrastructureFlagToEnvironments: DbCommandUpgradeScript
    {
        class DeploymentEnvironment
        {
            public string Description { get; set; }
            public bool UseGuidedFailure { get; set; }
            public bool AllowDynamicInfrastructure { get; set; }
        }

        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<System.Data.IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Adding Dynamic Infrastructure flag to Deployment Environments");

            foreach (var row in commandFactory.Execute("SELECT Id, JSON FROM [dbo].[DeploymentEnvironment]"))
            {
                // Read with JsonConvert's default settings, while the write below uses the
                // upgrade-script settings.
                var environment = JsonConvert.DeserializeObject<DeploymentEnvironment>(row[1].ToString());

                // Overwrites any existing value, so environments that already had the flag set
                // also end up false.
                environment.AllowDynamicInfrastructure = false;
                var json = JsonConvert.SerializeObject(environment, jsonSettings);

                commandFactory.UpdateJson("DeploymentEnvironment", row[0].ToString(), json);
            }
        }
    }
}
