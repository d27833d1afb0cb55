/*
 * Rewrites stored deployment processes so that each NGINX location's "directives" value changes
 * from a JSON-encoded object string to a JSON-encoded array of single-key objects. Execute streams
 * rows whose JSON text contains "Octopus.Nginx" and keeps those with an action of that type. It
 * converts the locations property in each kept row and writes the re-serialized document back
 * through UpdateJson. The two virtual methods wrap the database read and write.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0239ConvertNginxDirectivesFromObjectToArray : DbCommandExecutorUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, DbUp.Engine.Output.IUpgradeLog log)
        {
            log.LogInformation("Updating deployment processes with NGINX steps");
            // ToList reads every matching row before the first update is issued.
            var recordsToUpgrade = FetchDeploymentProcessesWithNginxSteps(commandExecutor).Where(NeedsUpgrading).ToList();

            foreach (var record in recordsToUpgrade)
            {
                log.LogInformation("Processing " + record.Id);
                var upgradedProcess = UpgradeProcess(record.JObject);
                UpdateJson(commandExecutor, "DeploymentProcess", record.Id, upgradedProcess);
            }
        }

        protected virtual IEnumerable<DataRecord> FetchDeploymentProcessesWithNginxSteps(IDbCommandExecutor commandExecutor)
        {
            // LIKE is only a text prefilter; NeedsUpgrading then checks ActionType exactly,
            // because the string may appear elsewhere in the JSON.
            return commandExecutor.Stream(
                "SELECT [Id], [JSON] FROM dbo.[DeploymentProcess] WHERE JSON LIKE '%\"Octopus.Nginx\"%'",
                record => new DataRecord((string)record["Id"], (string)record["JSON"])
            );
        }

        protected virtual void UpdateJson(IDbCommandExecutor commandExecutor, string table, string id, string json)
        {
            commandExecutor.UpdateJson(table, id, json);
        }

        string UpgradeProcess(JObject jObject)
        {
            // Every action in every step is visited, not only NGINX ones, so any action carrying
            // the locations property is converted.
            foreach (JObject action in jObject["Steps"].Value<JArray>()
                .SelectMany(s => s["Actions"].Value<JArray>())
                .Cast<JObject>())
            {
                if (action["Properties"].Value<JObject>()["Octopus.Action.Nginx.Server.Locations"] != null)
                {
                    // The property holds a string containing a JSON array, so it is parsed here
                    // and re-serialized back to a string below.
                    JArray locations = JsonConvert.DeserializeObject<JArray>(action["Properties"].Value<JObject>()["Octopus.Action.Nginx.Server.Locations"].Value<string>());
                    foreach (JToken location in locations)
                    {
                        var directives = (string)location["directives"];
                        // Null or empty directives are left unchanged.
                        if (!string.IsNullOrEmpty(directives))
                        {
                            var directivesObj = JsonConvert.DeserializeObject<JObject>(directives);
                            var directivesList = new JArray();
                            // Example: directives {"a":"1","b":"2"} becomes [{"a":"1"},{"b":"2"}],
                            // keeping the key order.
                            foreach (var directive in directivesObj)
                            {
                                dynamic d = new JObject();
                                d[directive.Key] = directive.Value.Value<string>();
                                directivesList.Add(d);
                            }
                            var newDirectives = JsonConvert.SerializeObject(directivesList);
                            // The array is stored as a JSON string, matching the original
                            // string-typed field.
                            location["directives"] = newDirectives;
                        }
                    }

                    var outputLocations = JsonConvert.SerializeObject(locations);
                    action["Properties"].Value<JObject>()["Octopus.Action.Nginx.Server.Locations"] = outputLocations;
                }
            }

            // Only this outer serialization uses the upgrade serializer settings; the nested
            // strings use the defaults.
            return JsonConvert.SerializeObject(jObject, jsonSettings);
        }

        private static bool NeedsUpgrading(DataRecord record)
        {
            return record.Actions.Any(IsNginxAction);
        }

        private static bool IsNginxAction(JObject action)
        {
            return action["ActionType"].Value<string>() == "Octopus.Nginx";
        }

        public class DataRecord
        {
            public DataRecord(string id, string json)
            {
                Id = id;
                Json = json;
                // The document is parsed once here, and UpgradeProcess edits this same instance;
                // Json keeps the original text.
                JObject = JsonConvert.DeserializeObject<JObject>(json);
            }

            public string Id { get; }

            public string Json { get; set; }

            public JObject JObject { get; }

            public IEnumerable<JObject> Actions
                => JObject["Steps"].Value<JArray>().SelectMany(s => s["Actions"].Value<JArray>()).Cast<JObject>();
        }
    }
}
