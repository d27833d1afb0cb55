/*
 * Rewrites the stored IIS binding setting in every deployment process so that its pipe-delimited
 * text becomes a JSON array of binding objects. Execute reads each row's Id and JSON and passes
 * the JSON to PipesToArrays, which walks steps and actions and replaces only non-JSON binding
 * strings. SplitFunctionLikeInCalamari and DetermineIfEnabled turn each text binding into a
 * BindingEntry. A row is written back only when PipesToArrays returns text.
 */
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0093MigrateIisBindingsToJson : DbCommandUpgradeScript
    {
        /// <summary>
        /// One settings instance is used to deserialize each document and to serialize both the new
        /// binding arrays and the rewritten document.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        private const string SelectDeploymentProcessSql = "SELECT Id, JSON FROM [dbo].[DeploymentProcess]";

        /// <summary>
        /// Each update runs while the reader over the DeploymentProcess table is still open.
        /// </summary>
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Migrating old style bindings to new arrays");

            using (var selectDeploymentProcessCommand = commandFactory())
            {
                selectDeploymentProcessCommand.CommandText = SelectDeploymentProcessSql;
                using (var reader = selectDeploymentProcessCommand.ExecuteReader())
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);
                        log.LogInformation("Processing " + id);
                        var json = reader.GetString(1);
                        // A null result means the JSON was blank or had no Steps, so the row is
                        // left unchanged.
                        var updatedJson = PipesToArrays(jsonSettings, json, log);
                        if (updatedJson != null)
                            commandFactory.UpdateJson("DeploymentProcess", id, updatedJson);
                    }
            }
        }

        /// <summary>
        /// Returns the full document re-serialized whenever Steps exists, even if no binding
        /// changed. A null Actions list is logged, and that step is skipped.
        /// </summary>
        public static string? PipesToArrays(JsonSerializerSettings jsonSettings, string? json, IUpgradeLog log)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
                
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
                }
                else
                {
                    foreach (var action in step.Actions)
                    {
                        var properties = action.Properties;
                        if (properties == null)
                            continue;

                        // A missing or null binding property leaves the action as it is.
                        var bindingValue = properties["Octopus.Action.IISWebSite.Bindings"];
                        if (bindingValue == null)
                            continue;

                        var bindingString = (string?) bindingValue;
                        // The replacement value is the serialized array text, so the property
                        // still holds a string.
                        if (!string.IsNullOrWhiteSpace(bindingString) && !IsJsonFormat(bindingString))
                        {
                            // Changing to a JSON array of Binding objects
                            var newBindingsJson = JsonConvert.SerializeObject(SplitFunctionLikeInCalamari(bindingString), jsonSettings);
                            properties["Octopus.Action.IISWebSite.Bindings"] = newBindingsJson;
                        }
                    }
                }
            }
            return JsonConvert.SerializeObject(jsonObject, jsonSettings);
        }

        /// <summary>
        /// Values already migrated start with "[{" or are exactly "[]". Skipping them lets a second
        /// pass leave them alone.
        /// </summary>
        public static bool IsJsonFormat(string s)
        {
            return s.StartsWith("[{", StringComparison.OrdinalIgnoreCase) || s.Equals("[]", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// requireSni and enabled are typed object because they hold either a bool or the raw text
        /// taken from the binding.
        /// </summary>
        public class BindingEntry
        {
            public string? protocol { get; set; }
            public string? port { get; set; }
            public string? host { get; set; }
            public string? ipAddress { get; set; }
            public string? thumbprint { get; set; }
            public string? certificateVariable { get; set; }
            public object? requireSni { get; set; }
            public object? enabled { get; set; }
        }
        
        /// <summary>
        /// Part 3 is the enabled flag. With fewer than four parts it defaults to true. "False"
        /// gives false. "#{On}" fails to parse and is returned as the string. Whitespace also fails
        /// to parse but counts as blank, so it yields false.
        /// </summary>
        static object DetermineIfEnabled(string[] bindingParts)
        {
            var bindingIndex = bindingParts.Length >= 4;
            if (!bindingIndex)
            {
                return true;
            }
            
            //"variable" input will always be a string. Will be null when its valid
            var variableInput = bool.TryParse(bindingParts[3], out var result) ? null : bindingParts[3];

            return !string.IsNullOrWhiteSpace(variableInput) ? variableInput : result;
        }

        public static IEnumerable<Script0093MigrateIisBindingsToJson.BindingEntry> SplitFunctionLikeInCalamari(string bindingString)
        {
            var individualBindings = bindingString.Split('|');
            foreach (var individualBinding in individualBindings)
            {
                var bindingParts = individualBinding.Split('/');
                // Entries with fewer than three slash-separated parts produce no binding.
                if (bindingParts.Length <= 2)
                    continue;

                //If there is no ipPortHost, thumbprint and that is ok, but a null value is not.
                //An empty string sometimes was created instead of null, which is still valid
                if (bindingParts[1] is null)
                {
                    continue;
                }
                
                //This matched the binding functionality in calamari (/Octopus.Calamari/Deployment/Conventions/WebSite/BindingConvention.cs)
                var httpBindingSections = string.IsNullOrWhiteSpace(bindingParts[1])
                    ? new string[] { null!, null!, null! }
                    : bindingParts[1].Split(':');

                // A blank or whitespace thumbprint is stored as null rather than empty.
                var thumbprint = bindingParts.Length >= 3 ? bindingParts[2].Trim() : null;
                thumbprint = String.IsNullOrWhiteSpace(thumbprint) ? null : thumbprint;

                // Missing ip, port or host sections become empty strings. requireSni defaults to
                // false when there is no fifth part.
                yield return new BindingEntry
                {
                    protocol = bindingParts[0] ?? string.Empty,
                    thumbprint = thumbprint,
                    ipAddress = httpBindingSections.Length >= 1 ? httpBindingSections[0] ?? string.Empty : string.Empty,
                    port = httpBindingSections.Length >= 2 ? httpBindingSections[1] ?? string.Empty : string.Empty,
                    host = httpBindingSections.Length >= 3 ? httpBindingSections[2] ?? string.Empty : string.Empty,
                    requireSni = bindingParts.Length >= 5 ? bindingParts[4] : false,
                    enabled = DetermineIfEnabled(bindingParts)
                };
            }
        }
    }
}
