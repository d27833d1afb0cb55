/*
 * Rewrites the JSON of every DeploymentProcess row so that each step's boolean
 * RequiresPackagesToBeAcquired becomes a PackageRequirement value. Execute reads Id and JSON for
 * all rows and hands each row to the per-record method, which converts the JSON with the string
 * overload and writes it back only if the text changed. A row that fails to convert logs its JSON
 * and rethrows, which ends the loop.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Initialization;
using DbUp.Engine.Output;
using System.Data;
using Newtonsoft.Json.Linq;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Newtonsoft.Json;

namespace Octopus.Core.UpgradeScripts
{
    internal class Script0103ConvertStepRequiresPackagesToBeAcquiredToPackageRequirement : DbCommandUpgradeScript
    {
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        private const string SelectDeploymentProcessSql =
            @"SELECT Id, JSON FROM [dbo].[DeploymentProcess]";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            foreach (var record in commandFactory.Execute(SelectDeploymentProcessSql))
            {
                ConvertRequiresPackagesToBeAcquiredToPackageRequirement(commandFactory, record, log);
            }
        }

        void ConvertRequiresPackagesToBeAcquiredToPackageRequirement(Func<IDbCommand> commandFactory, IReadOnlyList<object> record, IUpgradeLog log)
        {
            var id = (string)record[0];
            log.LogInformation("Processing $" + id);
            var originalJson = (string) record[1];

            try
            {
                var newJson = ConvertRequiresPackagesToBeAcquiredToPackageRequirement(originalJson);
                // The update is skipped only when the re-serialized text matches the stored text
                // exactly, so any formatting difference still causes a write.
                if (string.Equals(originalJson, newJson))
                    return;

                commandFactory.UpdateJson("DeploymentProcess", id, newJson);
            }
            catch
            {
                // Logging the whole original JSON lets the failing row be inspected, and the bare
                // throw keeps the original exception.
                log.LogError("Conversion failed. JSON: '" + originalJson + "'");
                throw;
            }
        }

        internal string ConvertRequiresPackagesToBeAcquiredToPackageRequirement(string originalJson)
        {
            dynamic originalData = JsonConvert.DeserializeObject(originalJson, jsonSettings);
            foreach (var step in originalData.Steps)
            {
                // The value is read through ToString and then bool.Parse, so a JSON true becomes
                // "True" and parses, while a value that isn't true or false throws.
                var requiresPackagesToBeAcquired = bool.Parse(step.RequiresPackagesToBeAcquired.ToString());
                JObject newStep = step;
                // Removing the old property before assigning the new one leaves each step with
                // only PackageRequirement.
                newStep.Remove("RequiresPackagesToBeAcquired");
                // True maps to LetOctopusDecide and false to BeforePackageAcquisition.
                step.PackageRequirement = requiresPackagesToBeAcquired ? DeploymentStepPackageRequirement.LetOctopusDecide : DeploymentStepPackageRequirement.BeforePackageAcquisition;
            }

            // The same settings are used here as for reading, so the enum value is written in
            // whatever form those settings give.
            return JsonConvert.SerializeObject(originalData, jsonSettings) as string;
        }
    }
}
