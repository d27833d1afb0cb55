/*
 * Removes the "MachineHealthChanged" event category from the JSON filters stored for project
 * triggers and subscriptions. Execute calls ProcessTable once per table, with a lambda that finds
 * the filter inside that table's document. ProcessTable reads each row's Json and passes it to
 * RemoveMachineHealthChanged, which returns a Change outcome and the rewritten JSON. A row is
 * written back through UpdateJson only when the outcome is AllRemoved or Updated. Unexpected
 * shapes are logged and left untouched.
 */
using System;
using System.Data;
using System.Linq;
using DbUp.Engine;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    class Script0102RemoveMachineHealthChangedTriggersandSubscriptions : DbCommandUpgradeScript
    {
        static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            log.LogInformation("Removing MachineHealthChanged from all triggers");
            // Triggers keep Filter at the top level of the document, while subscriptions nest it
            // under EventNotificationSubscription.
            ProcessTable(commandFactory, "ProjectTrigger", j => j.Filter, log);

            log.LogInformation("Removing MachineHealthChanged from all subscriptions");
            ProcessTable(commandFactory, "Subscription", j => j.EventNotificationSubscription.Filter, log);
        }

        static void ProcessTable(Func<IDbCommand> commandFactory, string table, Func<dynamic, dynamic> pathToFilter, IUpgradeLog log)
        {
            using var selectCommand = commandFactory();
            // The table name is concatenated into the SQL, and Execute only ever passes one of its
            // two literals.
            selectCommand.CommandText = "SELECT Id, Name, Json FROM [dbo].[" + table + "]";
            using var rawJsonReader = selectCommand.ExecuteReader();
            while (rawJsonReader.Read())
            {
                var id = rawJsonReader.GetString(0);
                var name = rawJsonReader.GetString(1);
                log.LogInformation($"Processing {name} (Id : {id})");

                var json = rawJsonReader.GetString(2);

                // Rows with empty or whitespace Json are skipped after the Processing log line and
                // are never rewritten.
                if (string.IsNullOrWhiteSpace(json))
                    continue;

                var outcome = RemoveMachineHealthChanged(json, pathToFilter, log, out var resultJson);

                switch (outcome)
                {
                    case Change.NoChange:
                        continue;
                    case Change.AllRemoved:
                        log.LogInformation(
                            $"{table} {name} has no events triggering it.  Consider updating or deleting this {table}.");
                        commandFactory.UpdateJson(table, id, resultJson);
                        continue;
                    case Change.Updated:
                        log.LogInformation(table + " " + name + " had event category \"MachineHealthChanged\" removed.");
                        commandFactory.UpdateJson(table, id, resultJson);
                        continue;
                }
            }
        }

        internal static Change RemoveMachineHealthChanged(string json, Func<dynamic, dynamic> pathToFilter, IUpgradeLog log, out string resultJson)
        {
            // resultJson stays empty on every NoChange return, and ProcessTable reads it only for
            // the other outcomes.
            resultJson = "";
            dynamic parsedJson = JsonConvert.DeserializeObject(json, JsonSettings);
            if (parsedJson == null)
            {
                log.LogError("JSON parsed to null, very unexpected");
                return Change.NoChange;
            }

            var filter = pathToFilter(parsedJson);

            if (filter == null)
            {
                log.LogError("filter was null, very unexpected");
                return Change.NoChange;
            }

            // A missing property gives null here, which the checks below catch and treat as
            // NoChange.
            var eventGroups = (JArray)filter.EventGroups;
            var eventCategories = (JArray)filter.EventCategories;

            if (eventGroups == null)
            {
                log.LogError("eventGroups was null, very unexpected");
                return Change.NoChange;
            }

            if (eventCategories == null)
            {
                log.LogError("eventCategories was null, very unexpected");
                return Change.NoChange;
            }

            if (eventCategories.Any(c => string.Equals((string)c, "MachineHealthChanged", StringComparison.OrdinalIgnoreCase)))
            {
                // The outcome is decided before removal. For example, categories
                // ["MachineHealthChanged"] with no event groups give AllRemoved, because the
                // filter would then select nothing. Categories
                // ["MachineHealthChanged","DeploymentFailed"] give Updated.
                var resultState = eventCategories.Count == 1 && !eventGroups.Any()
                    ? Change.AllRemoved
                    : Change.Updated;

                // The match ignores case, so every casing of the category is dropped, and the
                // other entries keep their order.
                filter.EventCategories = new JArray(eventCategories.Where(c => !string.Equals((string)c, "MachineHealthChanged", StringComparison.OrdinalIgnoreCase)));

                resultJson = (string)JsonConvert.SerializeObject(parsedJson, JsonSettings);

                return resultState;
            }

            return Change.NoChange;
        }

        /// <summary>
        /// AllRemoved makes ProcessTable log a suggestion to update or delete the record as well as
        /// saving it.
        /// </summary>
        internal enum Change
        {
            NoChange,
            AllRemoved,
            Updated
        }
    }
}
