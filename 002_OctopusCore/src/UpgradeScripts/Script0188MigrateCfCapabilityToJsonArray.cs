/*
 * Converts the single-string AWS IAM capabilities property in stored deployment processes into a
 * JSON array held as a string. Execute selects rows whose JSON mentions the property and passes
 * each row's JSON through PropertyToArrays. It then writes the returned text back with UpdateJson.
 * PropertyToArrays walks every action of every step and rewrites only values that are not already
 * array-shaped, using IsJsonFormat for that check.
 */
namespace Octopus.Core.UpgradeScripts
{
    using System;
    using System.Collections.Generic;
    using DbUp.Engine.Output;
    using Newtonsoft.Json;
    using Octopus.Core.Initialization;
    using Octopus.Core.Serialization;
    using Octopus.Core.UpgradeScripts.Helpers;

    public class Script0188MigrateCfCapabilityToJsonArray : DbCommandExecutorUpgradeScript
    {
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        /// <summary>
        /// The LIKE filter only narrows the rows; a matching row whose actions lack the property is
        /// still parsed and reserialized unchanged.
        /// </summary>
        const string SelectDeploymentProcessSql = "SELECT Id, JSON FROM [dbo].[DeploymentProcess] WHERE JSON LIKE '%Octopus.Action.Aws.IamCapabilities%'";
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            log.LogInformation("Migrating old singular IAM selection value to arrays");
            commandExecutor.ExecuteReader(SelectDeploymentProcessSql,
                (record) =>
                {
                    var id = (string)record["Id"];
                    var json = (string)record["JSON"];
                    log.LogInformation($"Processing {id}");
                    var result = PropertyToArrays(jsonSettings, json, log);
                    commandExecutor.UpdateJson("DeploymentProcess", id, result);
                });
        }

        public static string PropertyToArrays(JsonSerializerSettings jsonSettings, string json, IUpgradeLog log)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            dynamic jsonObject = JsonConvert.DeserializeObject(json, jsonSettings);
            if (jsonObject.Steps == null)
            {
                log.LogError("jsonObject.Steps was null, very unexpected");
                return null;
            }
            foreach (var step in jsonObject.Steps)
            {
                if (step.Actions == null)
                {
                    log.LogError("step.Actions was null, very unexpected");
                    continue;
                }
                foreach (var action in step.Actions)
                {
                    var properties = action.Properties;
                    if (properties == null) continue;
                    if (properties["Octopus.Action.Aws.IamCapabilities"] == null) continue;
                    var oldValue = (string)properties["Octopus.Action.Aws.IamCapabilities"];
                    
                    // Empty or whitespace values are left as they are rather than turned into an
                    // empty array.
                    if (string.IsNullOrWhiteSpace(oldValue)) continue;
                    // Values already starting with "[" count as migrated, so a second run does not
                    // wrap them twice.
                    if (IsJsonFormat(oldValue)) continue;
                    
                    var newValues = new List<string>();
                    // Any casing of "none" yields an empty list, so the property becomes the
                    // string "[]"; a value such as "X" becomes the string "[\"X\"]".
                    if (string.Compare(oldValue, "none", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        newValues.Add(oldValue);
                    }
                    var serializeObject = JsonConvert.SerializeObject(newValues, jsonSettings);
                    properties["Octopus.Action.Aws.IamCapabilities"] = serializeObject;
                }
            }
            return (string)JsonConvert.SerializeObject(jsonObject, jsonSettings);
        }

        public static bool IsJsonFormat(string s)
        {
            // Leading whitespace is not trimmed, so " [..." would not count as already migrated.
            return s.StartsWith("[", StringComparison.OrdinalIgnoreCase);
        }
    }
}
