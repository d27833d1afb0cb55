/*
 * Moves each user's display name out of the stored JSON document and into its own DisplayName
 * column. Execute streams every row of the User table, and for each row ConvertDisplayName parses
 * the JSON, takes the DisplayName property and removes it from the document. It then hands both
 * values to UpdateDatabase, which issues one parameterised UPDATE for that user, keyed by Id.
 */
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Shared.Util;

namespace Octopus.Core.UpgradeScripts;

public class Script0098ConvertDisplayName : DbCommandUpgradeScript
{
    const string UserSelectQuery = "SELECT Id, JSON FROM [dbo].[User]";
    const string UserUpdateQuery = "UPDATE [dbo].[User] SET DisplayName=@DisplayName, JSON=@JSON WHERE Id=@Id;";
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        using var selectCommand = commandFactory();
        selectCommand.CommandText = UserSelectQuery;
        using var reader = selectCommand.ExecuteReader();
        while (reader.Read())
            ConvertDisplayName(reader, commandFactory, log);
    }

    void ConvertDisplayName(IDataRecord record, Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        var id = record.GetString(0);
        log.LogInformation($"Processing {id}");

        var userObject = JsonConvert.DeserializeObject<JObject>(record.GetString(1), jsonSettings);
        // An absent property yields a null string here, which AddParameter later stores as NULL.
        var displayName = (string)userObject["DisplayName"];

        // The property is removed after it is read, so once the row is written the name is kept
        // only in the column.
        userObject.Remove("DisplayName");
        var json = JsonConvert.SerializeObject(userObject, jsonSettings);

        using (var updateCommand = commandFactory())
        {
            UpdateDatabase(updateCommand, id, displayName, json);
        }
    }

    static void UpdateDatabase(IDbCommand updateCommand, string id, string displayName, string jsonString)
    {
        updateCommand.CommandText = UserUpdateQuery;
        AddParameter(updateCommand, "JSON", jsonString);
        AddParameter(updateCommand, "Id", id);
        AddParameter(updateCommand, "DisplayName", displayName);
        updateCommand.ExecuteNonQuery();
    }

    static void AddParameter(IDbCommand updateCommand, string name, string value)
    {
        var jsonParameter = updateCommand.CreateParameter();
        jsonParameter.ParameterName = name;
        // Null, empty or whitespace-only values are written as database NULL rather than as text;
        // for example, a stored DisplayName of "  " leaves the column NULL.
        if (string.IsNullOrWhiteSpace(value))
            jsonParameter.Value = DBNull.Value;
        else
            jsonParameter.Value = value;
        updateCommand.Parameters.Add(jsonParameter);
    }
}
