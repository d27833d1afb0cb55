/*
 * Streams every stored machine policy, parses its JSON and, where a health check policy is present
 * but lacks its PowerShell or Bash script policy, fills each gap with a default
 * MachineScriptPolicy. Only rows that gained a value are written back.
 */
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Policies;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0202EnsureMachineHealthCheckPoliciesAreNotNull : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// Used both to parse and to re-serialize, so the written JSON follows the same serializer
        /// rules as the stored text.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();
        private const string MachinePolicySelectQuery = "SELECT Id, JSON FROM [dbo].[MachinePolicy]";
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            var machinePolicies = commandExecutor.Stream(MachinePolicySelectQuery, r => new { Id = (string)r["Id"], Json = (string)r["JSON"] });
            foreach (var machinePolicy in machinePolicies)
            {
                log.LogInformation("Processing " + machinePolicy.Id);
                // As a dynamic JObject, a property absent from the stored JSON reads as null
                // instead of throwing, so absent sub-policies reach the fill-in branches below.
                dynamic machinePolicyJson = JsonConvert.DeserializeObject(machinePolicy.Json, JsonSettings);

                var doSave = false;
                // Policies without a health check section are left untouched; this step only
                // completes an existing one.
                if (machinePolicyJson.MachineHealthCheckPolicy != null)
                {
                    if (machinePolicyJson.MachineHealthCheckPolicy.PowerShellHealthCheckPolicy == null)
                    {
                        machinePolicyJson.MachineHealthCheckPolicy.PowerShellHealthCheckPolicy = JObject.FromObject(new MachineScriptPolicy());
                        doSave = true;
                    }
                    if (machinePolicyJson.MachineHealthCheckPolicy.BashHealthCheckPolicy == null)
                    {
                        machinePolicyJson.MachineHealthCheckPolicy.BashHealthCheckPolicy = JObject.FromObject(new MachineScriptPolicy());
                        doSave = true;
                    }
                }

                // Unchanged rows are skipped, so their stored JSON is never rewritten.
                if (doSave)
                {
                    string serialisedJson = JsonConvert.SerializeObject(machinePolicyJson, JsonSettings);
                    commandExecutor.UpdateJson("MachinePolicy", machinePolicy.Id, serialisedJson);
                }
            }
        }
    }
}
