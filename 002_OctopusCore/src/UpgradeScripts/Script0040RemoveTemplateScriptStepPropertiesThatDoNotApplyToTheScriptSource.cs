/*
 * Cleans the stored JSON of ActionTemplate rows so that a script step template keeps only the
 * properties that match where its script comes from. Execute reads every row and passes each to
 * FixProperties. For rows with a script action type, FixProperties parses the JSON and asks
 * GetPropertiesToRemove which property names to drop. It then removes those properties and has
 * UpdateDatabase write the whole document back by Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Core.Validation;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables;
using Special = Octopus.Variables.Special.SpecialVariables;

namespace Octopus.Core.UpgradeScripts
{
    /// <summary>
    /// The Properties in each script step template are deserialized so that we can examine whether the script comes from a package.
    /// If the script does not come from a package, it deletes the package id, feed id and <see cref="Special.Action.Script.ScriptFileName"/> properties.
    /// Otherwise, it deletes <see cref="Special.Action.Script.ScriptBody"/> and <see cref="Special.Action.Script.Syntax"/> properties
    /// </summary>
    public class Script0040RemoveTemplateScriptStepPropertiesThatDoNotApplyToTheScriptSource : DbCommandUpgradeScript
    {
        /// <summary>
        /// The same settings are used to read and to write each row, so the JSON is parsed and
        /// written back the same way.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        private const string ActionTemplateSelectQuery = @"SELECT Id, ActionType, JSON FROM [dbo].[ActionTemplate]";
        private const string ActionTemplateUpdateQuery = @"UPDATE [dbo].[ActionTemplate] SET JSON=@JSON WHERE Id=@Id;";
        
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // The selected column order Id, ActionType, JSON is what FixProperties relies on when
            // it reads indexes 0, 1 and 2.
            var actionTemplateRecords = commandFactory.Execute(ActionTemplateSelectQuery);
            
            foreach (var record in actionTemplateRecords)
            {
                FixProperties(record, commandFactory, log);
            }
        }

        protected void FixProperties(IReadOnlyList<object> record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var actionTemplateId = (string)record[0];
            // This is logged for every row, including templates that are then skipped.
            log.LogInformation($"Cleaning step template {actionTemplateId}");

            var actionType = (string)record[1];
            var json = (string)record[2];
            // Templates without a script action type are left untouched and get no update.
            if (DeploymentActionExtensionMethods.IsActionTypeAScriptActionType(actionType))
            {
                dynamic deploymentProcess = JsonConvert.DeserializeObject(json, jsonSettings);
                var properties = (JObject)deploymentProcess.Properties;
                var propertiesToRemove = GetPropertiesToRemove(properties);

                // Names are matched ignoring case, so a property whose name differs from a listed
                // name only in letter case is also removed.
                properties.RemoveWhere<JToken>(p => propertiesToRemove.Contains((string)((dynamic)p).Name, StringComparer.OrdinalIgnoreCase));

                // The update runs for every script template, even when nothing was removed.
                UpdateDatabase(commandFactory, actionTemplateId, deploymentProcess);
            }
        }
        
        private string[] GetPropertiesToRemove(JObject properties)
        {
            // A converted copy of the properties is used only for this check. The JObject passed
            // in is the one that gets modified.
            return DeploymentActionValidator.IsScriptFromPackage(properties.ToObject<PropertiesDictionary>(JsonSerializer.Create(JsonSerialization.GetBasicWebResponseSerializerSettings())))
                ? [Special.Action.Script.ScriptBody, Special.Action.Script.Syntax]
                : [Special.Action.Package.NuGetFeedId, Special.Action.Package.NuGetPackageId, Special.Action.Script.ScriptFileName];
        }
        
        private void UpdateDatabase(Func<IDbCommand> commandFactory, string deploymentProcessId, dynamic deploymentProcess)
        {
            using var updateCommand = commandFactory();
            var json = JsonConvert.SerializeObject(deploymentProcess, jsonSettings);

            updateCommand.CommandText = ActionTemplateUpdateQuery;
            // These names must match the @JSON and @Id placeholders in ActionTemplateUpdateQuery.
            AddParameter(updateCommand, "JSON", json);
            AddParameter(updateCommand, "Id", deploymentProcessId);
            updateCommand.ExecuteNonQuery();
        }

        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var param = updateCommand.CreateParameter();
            param.ParameterName = name;
            param.Value = value;
            updateCommand.Parameters.Add(param);
        }
    }
}
