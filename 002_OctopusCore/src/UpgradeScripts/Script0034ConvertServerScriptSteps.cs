/*
 * Rewrites stored deployment processes so that actions of type "Octopus.ServerScript" become
 * standard script actions set to run on the server. Execute reads each non-frozen
 * DeploymentProcess row and passes it to ConvertServerScriptSteps, which edits the JSON as a
 * dynamic object tree. Every converted action reserializes the whole document and writes it back
 * through UpdateDatabase, so a process with two such actions is written twice, and the second
 * write holds both changes. Rows with no matching actions are logged but not updated.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Variables.Special;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0034ConvertServerScriptSteps : DbCommandUpgradeScript
    {
        /// <summary>
        /// Frozen processes are excluded, so their JSON is never rewritten.
        /// </summary>
        const string SelectQuery = @"SELECT Id, JSON FROM [dbo].[DeploymentProcess] WHERE IsFrozen=0";
        const string UpdateQuery = @"UPDATE [dbo].[DeploymentProcess] SET JSON=@JSON WHERE Id=@Id;";

        /// <summary>
        /// The same settings are used to deserialize and reserialize, so the JSON read and the JSON
        /// written go through one configuration.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var commandSelect = commandFactory())
            {
                commandSelect.CommandText = SelectQuery;
                using (var reader = commandSelect.ExecuteReader())
                {
                    while (reader.Read())
                        ConvertServerScriptSteps(reader, commandFactory, log);
                }
            }
        }

        void ConvertServerScriptSteps(IDataRecord record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            string id = record.GetString(0);
            log.LogInformation($"Converting ServerScriptSteps to standard ScriptStep for {id}");

            string json = record.GetString(1);

            dynamic data = JsonConvert.DeserializeObject(json, jsonSettings);

            // Convert all server script steps
            foreach (var step in data.Steps)
            {
                foreach (var action in step.Actions)
                {
                    // ActionType is a dynamic JSON value, so it is turned into a string before the
                    // comparison.
                    if (action.ActionType.ToString() == "Octopus.ServerScript")
                    {
                        action.ActionType = SpecialVariables.Action.Script.ActionTypeName;
                        var properties = action.Properties;
                        properties[SpecialVariables.Action.RunOnServer] = "true";

                        // The whole process document is serialized, not just the action, because
                        // the UPDATE replaces the entire JSON column.
                        var jsonString = JsonConvert.SerializeObject(data, jsonSettings);
                        UpdateDatabase(commandFactory, id, jsonString);
                    }
                }
            }
        }

        static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string jsonString)
        {
            using (var updateCommand = commandFactory())
            {
                updateCommand.CommandText = UpdateQuery;
                AddParameter(updateCommand, "JSON", jsonString);
                AddParameter(updateCommand, "Id", id);

                updateCommand.ExecuteNonQuery();
            }
        }

        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            // Creating the parameter from the command lets the provider behind commandFactory
            // supply its own parameter type.
            var parameter = updateCommand.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;

            updateCommand.Parameters.Add(parameter);
        }
    }
}
