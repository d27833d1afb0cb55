/*
 * Sets FileExtension to ".nupkg" in each NuGetPackage row whose JSON has it null, then writes the
 * re-serialized JSON back by Id. Execute streams every row through one reader. For each row,
 * SetEmptyFileExtensionToNupkg decides whether an update is needed and, if so, issues it on a
 * separate command. A row that throws is logged and skipped.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Serilog;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0033UpdatePackagesWithNullFileExtensionToNupkg : DbCommandUpgradeScript
    {
        private const string SelectQuery = "SELECT Id, JSON FROM [dbo].[NuGetPackage]";
        private const string UpdateQuery = "UPDATE [dbo].[NuGetPackage] SET JSON=@JSON WHERE Id=@Id;";
        
        private static readonly ILogger Logger = Log.Logger.ForContext<Script0033UpdatePackagesWithNullFileExtensionToNupkg>(); 
        
        /// <summary>
        /// The same settings are used to deserialize and to serialize, so a changed row is written
        /// back in the format it was read with.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using var command = commandFactory();
            command.CommandText = SelectQuery;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Catching per row means one unparsable or failing row leaves that row unchanged
                // without stopping the scan of the rest.
                try
                {
                    SetEmptyFileExtensionToNupkg(reader, commandFactory);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "{Message}", ex.Message);
                }
            }
        }

        private void SetEmptyFileExtensionToNupkg(IDataReader record, Func<IDbCommand> commandFactory)
        {
            // Column order follows SelectQuery: index 0 is Id and index 1 is JSON.
            string id = record.GetString(0);
            var jsonString = record.GetString(1);
            dynamic jsonObject = JsonConvert.DeserializeObject(jsonString, jsonSettings);
            // A row whose FileExtension already has a value is left as read, and no update command
            // is created for it.
            if (jsonObject.FileExtension == null)
            {
                jsonObject.FileExtension = ".nupkg";
                jsonString = JsonConvert.SerializeObject(jsonObject, jsonSettings);
                UpdateDatabase(commandFactory, id, jsonString);
            }
        }

        private static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string jsonString)
        {
            // Each update gets its own command from the factory while the reader in Execute is
            // still open.
            using var updateCommand = commandFactory();
            updateCommand.CommandText = UpdateQuery;
            AddParameter(updateCommand, "JSON", jsonString);
            AddParameter(updateCommand, "Id", id);
            updateCommand.ExecuteNonQuery();
        }

        private static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var param = updateCommand.CreateParameter();
            param.ParameterName = name; 
            param.Value = value; 
            updateCommand.Parameters.Add(param);
        }
    }
}
