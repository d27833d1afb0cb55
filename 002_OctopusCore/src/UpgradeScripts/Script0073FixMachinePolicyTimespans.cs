/*
 * Reads every stored machine policy row, parses its JSON dynamically, and rewrites two interval
 * values whose string form contains a dot as a TimeSpan of whole hours and minutes. Execute
 * streams the rows and passes each record to FixMachinePolicyTimespans, which calls UpdateDatabase
 * only when a value changed. Updates use fresh commands from the same factory while the select
 * reader is still open, with one UPDATE per changed row keyed by Id.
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
    public class Script0073FixMachinePolicyTimespans : DbCommandUpgradeScript
    {
        const string MachinePolicySelectQuery = "SELECT Id, JSON FROM [dbo].[MachinePolicy]";
        const string MachinePolicyUpdateQuery = "UPDATE [dbo].[MachinePolicy] SET JSON=@JSON WHERE Id=@Id;";

        /// <summary>
        /// The same settings read and write the JSON, so a rewritten document is serialized the way
        /// it was parsed.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var statement = commandFactory())
            {
                statement.CommandText = MachinePolicySelectQuery;
                using (var reader = statement.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row is handled, and updated if needed, before the next row is read.
                        FixMachinePolicyTimespans(reader, commandFactory, log);
                    }
                }
            }
        }

        void FixMachinePolicyTimespans(IDataRecord record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var recordId = record.GetString(0);
            log.LogInformation("Processing " + recordId);

            // Parsed as dynamic so the nested policies are reached by name without a typed model.
            dynamic json = JsonConvert.DeserializeObject(record.GetString(1), jsonSettings);
            var dirty = false;

            // The machinepolicy.machinehealthcheckpolicy.healthcheckinterval property is declared as a TimeSpan,
            // but existing data was stored in a mangled form. Rewrite it as a proper TimeSpan.
            if (json.MachineHealthCheckPolicy != null)
            {
                var healthcheckIntervalMinutes = json.MachineHealthCheckPolicy.HealthCheckInterval.ToString();
                // Values without a dot are left as they are. Example: "2.5:10:00" splits into
                // "2.5", "10" and "00", which gives hours floor(2.5)=2 and minutes 10, so the
                // result is 02:10:00. Anything after the second colon is dropped.
                if (healthcheckIntervalMinutes.Contains("."))
                {
                    var parts = healthcheckIntervalMinutes.Split(':');
                    // Floor keeps only the whole part of the first segment, which is parsed with
                    // the invariant culture so the dot is always the decimal separator.
                    var hours = Convert.ToInt32(Math.Floor(double.Parse(parts[0], CultureInfo.InvariantCulture)));
                    var minutes = int.Parse(parts[1]);

                    var newHealthcheckInterval = new TimeSpan(hours, minutes, 0);

                    json.MachineHealthCheckPolicy.HealthCheckInterval = newHealthcheckInterval;
                    
                    dirty = true;
                }
            }

            // The machinepolicy.machinecleanuppolicy.deletemachineselapsedtimespan property is declared as a TimeSpan,
            // but existing data was stored in a mangled form. Rewrite it as a proper TimeSpan.
            if (json.MachineCleanupPolicy != null)
            {
                var deleteMachinesElapsedTimeSpanMinutes = json.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan.ToString();
                // Same rewrite as for the health check interval, with the same splitting and
                // flooring.
                if(deleteMachinesElapsedTimeSpanMinutes.Contains("."))
                {
                    var parts = deleteMachinesElapsedTimeSpanMinutes.Split(':');
                    var hours = Convert.ToInt32(Math.Floor(double.Parse(parts[0], CultureInfo.InvariantCulture)));
                    var minutes = int.Parse(parts[1]);

                    var newDeleteMachinesElapsedTimeSpan = new TimeSpan(hours, minutes, 0);

                    json.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan = newDeleteMachinesElapsedTimeSpan;
                    dirty = true;
                }
                
            }
            

            // dirty is set only when a value was rewritten, so unchanged rows cause no UPDATE.
            if (dirty)
            {
                var jsonString = JsonConvert.SerializeObject(json, jsonSettings);
                UpdateDatabase(commandFactory, recordId, jsonString);
            }
        }

        /// <summary>
        /// Runs one parameterized UPDATE in its own command, replacing the whole JSON column of the
        /// row with the given Id.
        /// </summary>
        static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string jsonString)
        {
            using (var updateCommand = commandFactory())
            {
                updateCommand.CommandText = MachinePolicyUpdateQuery;
                AddParameter(updateCommand, "JSON", jsonString);
                AddParameter(updateCommand, "Id", id);
                updateCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Binds a string value by name, so the JSON and Id reach the query as parameters rather
        /// than as SQL text.
        /// </summary>
        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var jsonParam = updateCommand.CreateParameter();
            jsonParam.ParameterName = name;
            jsonParam.Value = value;
            updateCommand.Parameters.Add(jsonParam);
        }
    }
}
