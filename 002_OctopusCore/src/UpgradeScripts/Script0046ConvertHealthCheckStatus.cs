/*
 * Rewrites each machine's stored health status from Online and Offline to Healthy and Unavailable.
 * Execute streams every Machine row to ConvertHealthCheckStatus. That method deserializes the JSON
 * into a dynamic object, changes Health.Status in place, serializes the whole object back and
 * writes it with UpdateDatabase. Rows with no status or an unrecognised one are logged as warnings
 * and left unchanged.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0046ConvertHealthCheckStatus : DbCommandUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        const string MachineSelectQuery = "SELECT Id, JSON FROM [dbo].[Machine]";
        const string MachineUpdateQuery = "UPDATE [dbo].[Machine] SET JSON=@JSON WHERE Id=@Id;";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var cmd = commandFactory())
            {
                cmd.CommandText = MachineSelectQuery;

                using (var reader = cmd.ExecuteReader())
                {
                    // Each UPDATE is issued while this reader is still open.
                    while (reader.Read())
                        ConvertHealthCheckStatus(reader, commandFactory, log);
                }
            }
        }

        void ConvertHealthCheckStatus(IDataRecord record, Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            var machineId = record.GetString(0);
            log.LogInformation($"Processing {machineId}");
            dynamic machine = JsonConvert.DeserializeObject(record.GetString(1), jsonSettings);
            // The null-conditional makes a missing Health object yield null instead of throwing,
            // so it takes the same warning path as a missing Status.
            string? healthStatus = (string)machine.Health?.Status;

            if (healthStatus == null)
            {
                log.LogWarning($"The health status could not be determined for machine {machineId}, this could be because the machine was recently added.");
                return;
            }

            // Matching ignores case, so "online" and "ONLINE" both become "Healthy". Any other
            // value, including one that was already converted, such as "Healthy", goes to the
            // warning branch and is not written.
            if (string.Equals(healthStatus, "Online", StringComparison.OrdinalIgnoreCase))
                machine.Health.Status = "Healthy";
            else if (string.Equals(healthStatus, "Offline", StringComparison.OrdinalIgnoreCase))
                machine.Health.Status = "Unavailable";
            else
            {
                log.LogWarning($"The health check status '{healthStatus}' for machine {machineId} could not be updated");
                return;
            }


            // The whole machine document is written back, not just Status, using the same settings
            // it was read with.
            string jsonString = JsonConvert.SerializeObject(machine, jsonSettings);
            UpdateDatabase(commandFactory, machineId, jsonString);
        }

        static void UpdateDatabase(Func<IDbCommand> commandFactory, string id, string jsonString)
        {
            using (var updateCommand = commandFactory())
            {
                updateCommand.CommandText = MachineUpdateQuery;
                AddParameter(updateCommand, "JSON", jsonString);
                AddParameter(updateCommand, "Id", id);
                updateCommand.ExecuteNonQuery();
            }
        }

        static void AddParameter(IDbCommand updateCommand, string name, string value)
        {
            var updateCommandParameter = updateCommand.CreateParameter();
            updateCommandParameter.ParameterName = name;
            updateCommandParameter.Value = value;
            updateCommand.Parameters.Add(updateCommandParameter);
        }
    }
}
