/*
 * Sets a one-day health check interval on machine policies that no machine uses. Every policy's Id
 * and JSON are read into an array first, and then the policies are visited one at a time. Each
 * policy gets its own count query and, when no machine references it, a JSON rewrite. ToArray
 * finishes reading the policy list before the loop issues any further commands.
 */
using System.Collections.Generic;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

/// <summary>
/// Sets the health check interval to 1 day on every machine policy that is not used by any machine.
/// </summary>
public class Script0242SetDefaultHealthCheckIntervalTo1Day : DbCommandExecutorUpgradeScript
{
    public override void Execute(IDbCommandExecutor dbCommandExecutor, IUpgradeLog log)
    {
        var machinePolicies = dbCommandExecutor.Stream("SELECT Id, JSON FROM [dbo].[MachinePolicy]", record => new
        {
            Id = record.GetString(0),
            JSON = record.GetString(1)
        }).ToArray();

        log.LogInformation($"Found {machinePolicies.Length} machine policies.");

        foreach (var policy in machinePolicies)
        {
            // Any positive count skips the policy. The policy Id is bound as a parameter rather
            // than placed into the SQL text.
            var numMachines = dbCommandExecutor.ExecuteScalar<int>("SELECT Count(*) FROM [dbo].[Machine] WHERE MachinePolicyId = @MachinePolicyId", new Dictionary<string, object> {{"MachinePolicyId", policy.Id}});
            if (numMachines > 0)
            {
                log.LogInformation($"Machine policy {policy.Id} is used by {numMachines} targets and won't be modified.");
                continue;
            }

            log.LogInformation($"Machine policy {policy.Id} is not used by any target and will be modified.");
            // Deserializing without a target type keeps every existing property. Only the interval
            // changes when the object is serialized again. Each policy that gets here must have a
            // MachineHealthCheckPolicy object in its JSON for the assignment below to succeed.
            dynamic obj = JsonConvert.DeserializeObject(policy.JSON, jsonSettings);
            // "1.00:00:00" is the .NET TimeSpan text form days.hours:minutes:seconds, which here
            // is one day.
            obj.MachineHealthCheckPolicy.HealthCheckInterval = "1.00:00:00";

            string updatedJson = JsonConvert.SerializeObject(obj, jsonSettings);
            dbCommandExecutor.UpdateJson("MachinePolicy", policy.Id, updatedJson);
        }
    }

    /// <summary>
    /// The same settings are used to read and to write the policy JSON, so the rewritten document
    /// is serialized the way it was parsed.
    /// </summary>
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
}
