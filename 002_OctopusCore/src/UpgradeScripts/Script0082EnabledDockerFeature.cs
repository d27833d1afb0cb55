/*
 * Turns on the Docker feature flag in the single features configuration record when the flag is
 * stored as false. Execute reads that one row by its singleton Id. Only if the IsDockerEnabled key
 * exists and reads false does it set the flag to true and write the re-serialized JSON back with
 * UpdateJson.
 */
using System;
using System.Data;
using DbUp.Engine;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Features;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0082EnabledDockerFeature : DbCommandUpgradeScript
    {
        readonly string selectSql = $"SELECT JSON FROM [dbo].[Configuration] WHERE [Id]='{FeaturesConfiguration.SingletonId}'";
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var command = commandFactory())
            {
                command.CommandText = selectSql;

                using (var reader = command.ExecuteReader())
                {
                    // When no row exists there is no configuration to change, and nothing happens.
                    if (reader.Read())
                    {
                        var features = (JObject)JsonConvert.DeserializeObject(reader.GetString(0), jsonSettings);
                        JToken isDockerEnabled = null;
                        // A missing key or a stored true leaves the record untouched, so running
                        // this again makes no update.
                        if (features.TryGetValue("IsDockerEnabled", out isDockerEnabled) && isDockerEnabled.Value<bool>() == false)
                        {
                            // Will always be if present JValue
                            ((JValue) isDockerEnabled).Value = true;
                            var featuresJson = JsonConvert.SerializeObject(features, jsonSettings);
                            commandFactory.UpdateJson("Configuration",
                                FeaturesConfiguration.SingletonId,
                                featuresJson);
                        }
                    }
                }
            }
        }
    }
}
