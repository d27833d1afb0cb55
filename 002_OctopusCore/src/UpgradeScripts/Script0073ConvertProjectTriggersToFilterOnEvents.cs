/*
 * Rewrites every stored project trigger row into a JSON shape holding a machine filter and an
 * auto-deploy action. Execute reads Id and JSON for each ProjectTrigger row and passes each record
 * to the per-row method. That method converts the JSON and writes it back only when the text has
 * changed. The conversion reads the old trigger's Properties as strings, maps the Events value to
 * event groups and categories, splits the environment and role lists on commas, and builds the new
 * JSON by hand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Octopus.CoreUtilities.Extensions;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0073ConvertProjectTriggersToFilterOnEvents : DbCommandUpgradeScript
    {
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        private const string SelectProjectTriggerSql =
            @"SELECT Id, JSON FROM [dbo].[ProjectTrigger]";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            foreach (var record in commandFactory.Execute(SelectProjectTriggerSql))
            {
                ConvertProjectTriggerConditions(commandFactory, record, log);
            }
        }

        void ConvertProjectTriggerConditions(Func<IDbCommand> commandFactory, IReadOnlyList<object> record, IUpgradeLog log)
        {
            var id = (string)record[0];

            log.LogInformation("Processing " + id);

            var oldProjectTriggerJson = (string)record[1];
            var projectTriggerJson = ConvertProjectTriggerConditions(oldProjectTriggerJson);

            // The new JSON is always rebuilt from scratch, so the update is skipped only when the
            // stored text already matches the new form character for character.
            if (string.Equals(oldProjectTriggerJson, projectTriggerJson))
                return;

            commandFactory.UpdateJson("ProjectTrigger", id, projectTriggerJson);
        }

        protected string ConvertProjectTriggerConditions(string triggerJson)
        {
            dynamic trigger = JsonConvert.DeserializeObject(triggerJson, jsonSettings);

            // Properties is turned back into text and re-read as a string dictionary, so each
            // property value is handled as a plain string.
            IDictionary<string, string> properties = JsonConvert.DeserializeObject<IDictionary<string, string>>(trigger.Properties.ToString(), jsonSettings);
            // Unlike environments and roles, Events is read with the indexer, so a trigger without
            // it throws KeyNotFoundException out of Execute.
            var events = properties["Octopus.ProjectTriggerCondition.Events"];
            // These are substring checks, so an Events value of
            // "ExistingDeploymentTargetChangesState,NewDeploymentTargetBecomesAvailable" yields
            // groups ["MachineAvailableForDeployment"] and categories ["MachineAdded"], and a
            // value with neither yields two empty arrays.
            var eventGroups = events.Contains("ExistingDeploymentTargetChangesState") ? new[] { "MachineAvailableForDeployment" } : new string[] { };
            var eventCategories = events.Contains("NewDeploymentTargetBecomesAvailable") ? new[] {"MachineAdded"} : new string[] { };
            var environments = GetPropertyValueAsArray(properties, "Octopus.ProjectTriggerCondition.Environments");
            var roles = GetPropertyValueAsArray(properties, "Octopus.ProjectTriggerCondition.Roles");

            return Json(eventGroups, eventCategories, environments, roles);
        }

        private static string[] GetPropertyValueAsArray(IDictionary<string, string> properties, string propertyName)
        {
            // A missing property gives an empty array; "a,b" gives ["a","b"], while an empty value
            // gives one empty item.
            if (!properties.TryGetValue(propertyName, out var value))
                return new string[0];

            return value.Split(',');
        }

        /// <summary>
        /// The output always carries both $type hints and sets
        /// ShouldRedeployWhenMachineHasBeenDeployedTo to false for every trigger.
        /// </summary>
        static string Json(string[] eventGroups, string[] eventCategories, string[] environmentIds, string[] roles)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"Filter\":");
            sb.Append("{");
            sb.Append("\"$type\":\"Octopus.Core.Model.Projects.ProjectTrigger.MachineFilter, Octopus.Core\",");
            sb.Append("\"EventGroups\":");
            sb.Append("[");
            sb.Append(FormatAsJsonArray(eventGroups));
            sb.Append("]");
            sb.Append(",");
            sb.Append("\"EventCategories\":");
            sb.Append("[");
            sb.Append(FormatAsJsonArray(eventCategories));
            sb.Append("]");
            sb.Append(",");
            sb.Append("\"EnvironmentIds\":");
            sb.Append("[");
            sb.Append(FormatAsJsonArray(environmentIds));
            sb.Append("]");
            sb.Append(",");
            sb.Append("\"Roles\":");
            sb.Append("[");
            sb.Append(FormatAsJsonArray(roles));
            sb.Append("]");
            sb.Append("}");
            sb.Append(",");
            sb.Append("\"Action\":");
            sb.Append("{");
            sb.Append("\"$type\":\"Octopus.Core.Model.Projects.ProjectTrigger.AutoDeployAction, Octopus.Core\",");
            sb.Append("\"ShouldRedeployWhenMachineHasBeenDeployedTo\":false");
            sb.Append("}");
            sb.Append("}");
            return sb.ToString();
        }

        static string FormatAsJsonArray(string[] items)
        {
            if (!items.Any()) return string.Empty;
            // Items are wrapped in double quotes as they are, so ["Environments-1","web"] becomes
            // "Environments-1","web" between the brackets the caller adds.
            return string.Join(",", items.Select(i => $"\"{i}\""));
        }
    }
}
