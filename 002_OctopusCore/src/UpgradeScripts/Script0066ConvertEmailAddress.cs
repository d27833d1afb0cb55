/*
 * Moves each user's email address out of the stored JSON document and into the EmailAddress
 * column. Execute streams every row of the User table through one reader. For each row,
 * ConvertEmailAddress parses the JSON, takes out its EmailAddress property and re-serialises the
 * rest. It then runs a parameterised update through a fresh command from the same factory.
 */
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0066ConvertEmailAddress : DbCommandUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        const string UserSelectQuery = @"SELECT Id, JSON FROM [dbo].[User]";
        const string UserUpdateQuery = @"UPDATE [dbo].[User] SET EmailAddress=@emailAddress, JSON=@JSON WHERE Id=@Id;";
        
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using var command = commandFactory();
            command.CommandText = UserSelectQuery;
            // The updates run while this reader is still open, one update for each row read.
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                ConvertEmailAddress(reader, commandFactory, log);
            }
        }
        
        void ConvertEmailAddress(IDataRecord record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var id = record.GetString(0);
            log.LogInformation("Processing " + id);
            var userData = record.GetString(1);

            var o = JsonConvert.DeserializeObject<JObject>(userData, jsonSettings)!;
            // If the EmailAddress property is missing, the cast gives null, and AddParameter then
            // writes DBNull.
            var email = (string?)o["EmailAddress"];
            // After the property is removed, the address is kept only in the column once the
            // update runs.
            o.Remove("EmailAddress");

            var userJson = JsonConvert.SerializeObject(o, jsonSettings);

            using var updateCommand = commandFactory();
            UpdateDatabase(updateCommand, id, email!, userJson);
        }

        static void UpdateDatabase(IDbCommand updateCommand, string id, string emailAddress, string jsonString)
        {
            updateCommand.CommandText = UserUpdateQuery;
            AddParameter(updateCommand, "JSON", jsonString);
            AddParameter(updateCommand, "Id", id);
            AddParameter(updateCommand, "emailAddress", emailAddress);
            updateCommand.ExecuteNonQuery();
        }

        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var param = updateCommand.CreateParameter();
            param.ParameterName = name;
            // Null, empty and whitespace-only values, for example an email of " ", are stored as
            // SQL NULL rather than as the string.
            if (string.IsNullOrWhiteSpace(value))
                param.Value = DBNull.Value;
            else
                param.Value = value;
            updateCommand.Parameters.Add(param);
        }
    }
}
