/*
 * Sets the Octopus.Action.Azure.UseChecksum property to "True" on each Octopus.AzureWebApp action
 * in every stored deployment process. Execute streams all DeploymentProcess rows. SetUseChecksum
 * parses each row's JSON dynamically and walks Steps, then each step's Actions. UpdateDatabase
 * writes the reserialized document back by Id, using parameters built by AddParameter. Rows with
 * no matching action are never written.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0035DefaultAzureUseChecksum : DbCommandUpgradeScript
    {
        /// <summary>
        /// There is no filter here, so every deployment process is read and checked in code.
        /// </summary>
        const string SelectQuery = "SELECT Id, JSON FROM [dbo].[DeploymentProcess]";
        const string UpdateQuery = "UPDATE [dbo].[DeploymentProcess] SET JSON=@JSON WHERE Id=@Id;";
        static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using var command = commandFactory();
            command.CommandText = SelectQuery;
            using var reader = command.ExecuteReader();

            while (reader.Read())
                SetUseChecksum(reader, commandFactory, log);
        }

        static void SetUseChecksum(IDataRecord record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var id = record.GetString(0);
            log.LogInformation("Ensuring any AzureWebApp steps use Checksum by default for " + id);
            var json = record.GetString(1);
            dynamic obj = JsonConvert.DeserializeObject(json, JsonSettings);

            foreach (var step in obj.Steps)
            foreach (var action in step.Actions)
            {
                // Check for the ActionType because that's what the client uses to do the migration.
                var actionType = action.ActionType.ToString();
                // The ordinal comparison is case-sensitive, so an action type that differs only in
                // case is skipped.
                if (!actionType.Equals("Octopus.AzureWebApp", StringComparison.Ordinal))
                    continue;

                dynamic properties = action.Properties;
                // (true).ToString() gives "True", and any existing value, "False" included, is
                // overwritten.
                properties["Octopus.Action.Azure.UseChecksum"] = (true).ToString();
                // The whole document is reserialized and saved once per matching action. A process
                // with two Azure web app actions is written twice, and the second write holds both
                // changes.
                json = JsonConvert.SerializeObject(obj, JsonSettings);
                UpdateDatabase(commandFactory, id, json);
            }
        }

        static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string jsonString)
        {
            using var updateCommand = commandFactory();
            updateCommand.CommandText = UpdateQuery;
            AddParameter(updateCommand, "JSON", jsonString);
            AddParameter(updateCommand, "Id", id);
            updateCommand.ExecuteNonQuery();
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
