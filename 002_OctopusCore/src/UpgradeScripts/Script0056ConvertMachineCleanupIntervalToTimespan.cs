/*
 * Rewrites each MachinePolicy's JSON so its MachineCleanupPolicy stores
 * DeleteMachinesElapsedTimeSpan instead of DeleteMachinesElapsedHours. Execute runs the select,
 * and the private overload takes Id and JSON from each row, converts the JSON, and writes it back
 * through UpdateJson. Rows already holding the time span property are written back with their
 * values unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0056ConvertMachineCleanupIntervalToTimespan : DbCommandUpgradeScript
    {
        /// <summary>
        /// Deserialization and serialization share these settings, so they also control how the new
        /// TimeSpan value is written out.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        const string MachinePolicySelectQuery = "SELECT Id, JSON FROM [dbo].[MachinePolicy]";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            foreach (var record in commandFactory.Execute(MachinePolicySelectQuery))
            {
                ConvertHoursToTimeSpan(record, commandFactory, log);
            }
        }

        void ConvertHoursToTimeSpan(
            IReadOnlyList<object> record,
            Func<IDbCommand> commandFactory,
            IUpgradeLog log)
        {
            // Columns are read by position, matching the Id, JSON order of the select query.
            var id = (string)record[0];
            var json = (string)record[1];

            var updatedJson = ConvertHoursToTimeSpan(json);
            commandFactory.UpdateJson("MachinePolicy", id, updatedJson);
        }

        protected string ConvertHoursToTimeSpan(string json)
        {
            dynamic jsonObject = JsonConvert.DeserializeObject(json, jsonSettings);
            var machineCleanupPolicy = (JObject)jsonObject.MachineCleanupPolicy;

            // The name check ignores case, so any casing of the property counts as already
            // converted.
            if (machineCleanupPolicy.Properties()
                .Any(p => string.Equals(p.Name, "DeleteMachinesElapsedTimeSpan", StringComparison.OrdinalIgnoreCase)))
                return JsonConvert.SerializeObject(jsonObject, jsonSettings);

            // For example, 24 stored hours become a one-day TimeSpan.
            var deleteMachinesElapsedTimeSpan =
                TimeSpan.FromHours((int)jsonObject.MachineCleanupPolicy.DeleteMachinesElapsedHours);
            jsonObject.MachineCleanupPolicy.DeleteMachinesElapsedTimeSpan = deleteMachinesElapsedTimeSpan;

            // machineCleanupPolicy is the same JObject as jsonObject.MachineCleanupPolicy, so this
            // removal appears in the serialized result.
            machineCleanupPolicy.Remove("DeleteMachinesElapsedHours");
            return JsonConvert.SerializeObject(jsonObject, jsonSettings);
        }
    }
}
