/*
 * Removes the Type property from parameter and template definitions in four tables. For types
 * other than String and Sensitive, it also sets the parameter's Octopus.ControlType display
 * setting to Certificate. Execute calls Migrate once per table with a JSONPath that selects array
 * items having a Type. Migrate streams each row's Id and JSON, and Convert edits the parsed object
 * in place and reports whether anything changed, so that only changed rows are written back.
 */
using System;
using System.Data;
using DbUp.Engine;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0083MigrateParameterTypeToParamterControlType : DbCommandUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            // ActionTemplate and CommunityActionTemplate keep these definitions under Parameters,
            // while Project and LibraryVariableSet keep them under Templates.
            Migrate("ActionTemplate", "Parameters[?(@.Type)]", commandFactory, log);
            Migrate("Project", "Templates[?(@.Type)]", commandFactory, log);
            Migrate("LibraryVariableSet", "Templates[?(@.Type)]", commandFactory, log);
            Migrate("CommunityActionTemplate", "Parameters[?(@.Type)]", commandFactory, log);
        }

        private void Migrate(string tableName, string jsonPath, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var command = commandFactory())
            {
                command.CommandText = $"SELECT Id, JSON FROM [dbo].[{tableName}]";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        log.LogInformation("Processing " + id);
                        
                        var data = reader.GetString(1);
                        var obj = (JObject)JsonConvert.DeserializeObject(data, jsonSettings);

                        if (Convert(obj, jsonPath))
                        {
                            var json = JsonConvert.SerializeObject(obj, jsonSettings);
                            commandFactory.UpdateJson(tableName, id, json);
                        }
                    }
                }
            }
        }

        bool Convert(JObject obj, string path)
        {
            var modified = false;
            // The [?(@.Type)] filter matches only items that have a Type property, so a row with
            // no such item returns false and is not rewritten.
            foreach (JObject property in obj.SelectTokens(path))
            {
                var type = property["Type"].Value<string>();
                property.Remove("Type");
                modified = true;

                // A parameter with Type "String" or "Sensitive" only loses Type. Any other Type
                // value also changes an existing ControlType to "Certificate", but a parameter
                // without that display setting gets none added.
                if (type != "String" && type != "Sensitive")
                {
                    var value = (JValue ) property.SelectToken("DisplaySettings.['Octopus.ControlType']");
                    if (value != null)
                        value.Value = "Certificate";
                }
            }
            return modified;
        }
    }
}
