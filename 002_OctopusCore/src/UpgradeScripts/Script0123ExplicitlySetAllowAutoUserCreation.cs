/*
 * Ensures each of four authentication extension configurations has an explicit
 * `AllowAutoUserCreation` value. Each matching row's JSON is read and left alone if it already
 * holds true or false. If the property is missing or null, it is set to true and the document is
 * written back through `UpdateJson`. Keys with no row in the table are simply not returned, so
 * nothing is created for them.
 */
using System;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0123ExplicitlySetAllowAutoUserCreation : DbCommandUpgradeScript
{
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        var expectedNotNullKeys = new[]
        {
            "authentication-aad",
            "authentication-directoryservices",
            "authentication-googleapps",
            "authentication-od"
        };

        using (var command = commandFactory())
        {
            // The ids are fixed literals, so they are quoted inline into the IN list.
            command.CommandText = $"SELECT Id, JSON FROM [dbo].[ExtensionConfiguration] WHERE Id IN ({string.Join(",", expectedNotNullKeys.Select(id => $"'{id}'"))})";

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    log.LogInformation($"Processing {id}");
                    var oldValue = reader.GetString(1);

                    // The stored JSON must be an object, because any other shape fails this cast.
                    var jObject = (JObject)JsonConvert.DeserializeObject(oldValue, jsonSettings)!;
                    if (jObject.TryGetValue("AllowAutoUserCreation", out var extensionEnabledToken))
                    {
                        // If "AllowAutoUserCreation" exists and it's explicitly set then we may skip it
                        if (extensionEnabledToken.Value<bool?>().HasValue)
                            continue;
                    }

                    log.LogInformation($"AllowAutoUserCreation wasn't explicitly set for {id}, setting it to 'true'", []);

                    jObject["AllowAutoUserCreation"] = new JValue(true);
                    var newValue = JsonConvert.SerializeObject(jObject, jsonSettings);

                    commandFactory.UpdateJson("ExtensionConfiguration", id, newValue);
                }
            }
        }
    }
}
