/*
 * Reads every non-frozen deployment process row, deserializes its JSON, and checks each action in
 * each step to see whether it is a script step. For those actions it strips the properties that do
 * not fit the script's source. When the script comes from a package, the inline body and syntax
 * are removed; otherwise the feed, package id and file name are removed. Each row is then
 * re-serialized with the same settings used to read it and written back by its own parameterized
 * update, whether or not anything was removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Variables;
using Octopus.Variables.Special;
using DbUp.Engine.Output;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0039RemoveScriptStepPropertiesThatDoNotApplyToTheScriptSource : DbCommandUpgradeScript
    {
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// Only rows with IsFrozen = 0 are selected, so frozen processes keep their stored JSON
        /// unchanged.
        /// </summary>
        const string DeploymentProcessSelectQuery = "SELECT Id, JSON FROM [dbo].[DeploymentProcess] WHERE IsFrozen = 0";
        const string DeploymentProcessUpdateQuery = "UPDATE [dbo].[DeploymentProcess] SET JSON=@JSON WHERE Id=@Id;";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            foreach (var deploymentProcessRecord in commandFactory.Execute(DeploymentProcessSelectQuery))
                FixupSteps(deploymentProcessRecord, commandFactory, log);
        }

        void FixupSteps(IReadOnlyList<object> record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // Record columns follow the select order: index 0 is Id and index 1 is JSON.
            var deploymentProcessId = (string)record[0];

            log.LogInformation($"Cleaning steps in {deploymentProcessId}");
            var json = (string)record[1];
            var deploymentProcess = FixSteps(json);
            UpdateDatabase(commandFactory, deploymentProcessId, deploymentProcess);
        }

        protected dynamic FixSteps(string json)
        {
            dynamic deploymentProcess = JsonConvert.DeserializeObject(json, jsonSettings);
            foreach (var step in deploymentProcess.Steps)
            {
                foreach (var action in step.Actions)
                {
                    //we only want to fixup script steps
                    if (IsScriptStep(action))
                    {
                        var properties = (JObject)action.Properties;
                        var propertiesToRemove = GetPropertiesToRemove(properties);

                        // Names are matched ignoring case, so a stored key whose casing differs
                        // from the constant is still removed. RemoveWhere edits the JObject in
                        // place, and that object is part of deploymentProcess, so the change is
                        // carried into what gets saved.
                        properties.RemoveWhere<JToken>(p => propertiesToRemove.Contains((string)((dynamic)p).Name, StringComparer.OrdinalIgnoreCase));
                    }
                }
            }

            return deploymentProcess;
        }

        string[] GetPropertiesToRemove(JObject properties)
        {
            // The properties are converted into a PropertiesDictionary so the validator can decide
            // the script source; removals still act on the original JObject.
            var propertiesAsVariables = properties.ToObject<PropertiesDictionary>(JsonSerializer.Create(JsonSerialization.GetBasicWebResponseSerializerSettings()));
            //script from package
            if (DeploymentActionValidator.IsScriptFromPackage(propertiesAsVariables))
                return new [] {
                    SpecialVariables.Action.Script.ScriptBody,
                    SpecialVariables.Action.Script.Syntax,
                };

            // Any action whose script is not from a package is treated as inline, so its package
            // and file-name keys are dropped.
            return new [] {
                SpecialVariables.Action.Package.NuGetFeedId,
                SpecialVariables.Action.Package.NuGetPackageId,
                SpecialVariables.Action.Script.ScriptFileName,
            };
        }

        bool IsScriptStep(dynamic action)
        {
            var scriptActionTypes = DeploymentActionExtensionMethods.ScriptActionTypes;
            // An action counts as a script step if its type is a script action type, matched
            // ignoring case. Failing that, it counts if it has a property named exactly
            // ScriptBody, and this name check is case-sensitive.
            if (scriptActionTypes.Contains((string)action.ActionType, StringComparer.OrdinalIgnoreCase))
                return true;

            foreach (var prop in action.Properties)
            {
                var propName = (string)prop.Name;
                if (propName == SpecialVariables.Action.Script.ScriptBody)
                    return true;
            }

            return false;
        }

        void UpdateDatabase(Func<IDbCommand> commandFactory, string deploymentProcessId, dynamic deploymentProcess)
        {
            using (var command = commandFactory())
            {
                var json = JsonConvert.SerializeObject(deploymentProcess, jsonSettings);

                command.CommandText = DeploymentProcessUpdateQuery;

                // Values are bound to @JSON and @Id as parameters rather than being written into
                // the SQL text.
                AddParameter(command, "JSON", json);
                AddParameter(command, "Id", deploymentProcessId);
                command.ExecuteNonQuery();
            }
        }

        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var parameter = updateCommand.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            updateCommand.Parameters.Add(parameter);
        }
        
    }
}
