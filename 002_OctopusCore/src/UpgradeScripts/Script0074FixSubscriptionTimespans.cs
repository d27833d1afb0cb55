/*
 * Rewrites subscription rows whose stored email frequency period text contains a dot, replacing it
 * with a TimeSpan of whole days and hours, and writes back only the rows it changed. Execute
 * streams every row through a reader. For each row, FixSubscriptionTimespans parses the JSON
 * dynamically, decides whether it needs a change, reserializes it and hands it to UpdateDatabase.
 * UpdateDatabase runs a parameterized UPDATE on a fresh command from the factory while the reader
 * is still open.
 */
using System;
using System.Data;
using System.Globalization;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0074FixSubscriptionTimespans : DbCommandUpgradeScript
    {
        /// <summary>
        /// Deserialization and reserialization both use these settings, so the written JSON follows
        /// the same conventions as the JSON that was read.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        private const string SubscriptionSelectQuery = "SELECT Id, JSON FROM [dbo].[Subscription]";
        private const string SubscriptionUpdateQuery = "UPDATE [dbo].[Subscription] SET JSON=@JSON WHERE Id=@Id;";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
                using (var selectCommand = commandFactory.Invoke())
                {
                    selectCommand.CommandText = SubscriptionSelectQuery;
                    using (var reader = selectCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row's update runs on a new command while this reader remains
                            // open over the select.
                            FixSubscriptionTimespans(reader, commandFactory, log);
                        }
                    }
                }          
        }

        private void FixSubscriptionTimespans(IDataRecord record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var id = record.GetString(0);
            log.LogInformation("Processing " + id);
            dynamic data = JsonConvert.DeserializeObject(record.GetString(1), jsonSettings);
            var requiresUpdate = false;
            // Rows with no subscription object, or a period without a dot, pass through unchanged
            // and are never written back.
            if (data.EventNotificationSubscription != null && data.EventNotificationSubscription.EmailFrequencyPeriod.ToString().Contains("."))
            {
                dynamic elements = data.EventNotificationSubscription.EmailFrequencyPeriod.ToString().Split(':');
                // For a period "3.5:06:00", elements[0] is "3.5", which floors to 3 days, and
                // elements[1] "06" gives 6 hours, producing 3.06:00:00.
                dynamic days = Convert.ToInt32(Math.Floor(double.Parse(elements[0], CultureInfo.InvariantCulture)));
                var timeSpan = new TimeSpan(days, int.Parse(elements[1]), 0, 0);
                data.EventNotificationSubscription.EmailFrequencyPeriod = timeSpan;
                requiresUpdate = true;
            }

            if (requiresUpdate)
            {
                string jsonString = JsonConvert.SerializeObject(data, jsonSettings);
                UpdateDatabase(commandFactory, id, jsonString);
            }
        }

        private static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string jsonString)
        {
            using (var updateCommand = commandFactory())
            {
                updateCommand.CommandText = SubscriptionUpdateQuery;
                AddParameter(updateCommand, "JSON", jsonString);
                AddParameter(updateCommand, "Id", id);
                // The Id parameter limits the write to the single row that was read.
                updateCommand.ExecuteNonQuery();
            }
        }

        private static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var parameter = updateCommand.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            updateCommand.Parameters.Add(parameter);
        }
    }
}
