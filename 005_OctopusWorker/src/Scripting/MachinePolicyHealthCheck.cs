/*
 * Decides which custom health check script applies to a machine. The machine's communication style
 * picks the Tentacle or SSH part of its machine policy, which is loaded inside a store
 * transaction. A part marked UseDefault is looked up again on the default policy, exactly once.
 * Every case with nothing to run or a broken chain returns a policy with RunType None and an empty
 * body instead of null, and a missing setting also logs a warning.
 */
using System.Linq;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Worker.Scripting
{
    public class MachinePolicyHealthCheck
    {
        readonly IRelationalStore relationalStore;
        readonly ILog log = Log.Octopus();

        public MachinePolicyHealthCheck(IRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;
        }

        /// <summary>
        /// A null style, or any style other than the two Tentacle kinds and Ssh, yields null, which
        /// callers turn into an empty policy.
        /// </summary>
        MachineScriptPolicy GetScriptPolicy(CommunicationStyle? communicationStyle,
            MachineHealthCheckPolicy policy)
        {
            if (!communicationStyle.HasValue)
                return null;

            switch (communicationStyle)
            {
                case CommunicationStyle.TentaclePassive:
                case CommunicationStyle.TentaclePolling:
                    return policy.TentacleEndpointHealthCheckPolicy;

                case CommunicationStyle.Ssh:
                    return policy.SshEndpointHealthCheckPolicy;
            }

            return null;
        }

        MachineScriptPolicy EmptyScriptPolicy()
        {
            return new MachineScriptPolicy
            {
                RunType = MachineScriptPolicyRunType.None,
                ScriptBody = ""
            };
        }

        public MachineScriptPolicy GetHealthCheckScriptPolicy(Machine machine)
        {
            // A null endpoint leaves the style null, which gives an empty policy only after the
            // machine policy has been loaded.
            var communicationStyle = machine.Endpoint?.CommunicationStyle;

            if (string.IsNullOrWhiteSpace(machine.MachinePolicyId))
            {
                log.Warn("Failed to find a machine policy for an endpoint (this should not happen). Custom scripts will not be applied.");
                return EmptyScriptPolicy();
            }

            using (var transaction = relationalStore.BeginTransaction())
            {
                var machinePolicy = transaction.LoadRequired<Core.Model.Policies.MachinePolicy>(machine.MachinePolicyId);
                var scriptPolicy = GetScriptPolicy(communicationStyle, machinePolicy.MachineHealthCheckPolicy);

                if (scriptPolicy == null)
                {
                    return EmptyScriptPolicy();
                }

                if (scriptPolicy.RunType == MachineScriptPolicyRunType.UseDefault)
                {
                    // The current machine policy points to the default machine policy. Get and use that one instead.
                    var defaultPolicy = transaction.Query<Core.Model.Policies.MachinePolicy>().ToList().FirstOrDefault(x => x.IsDefault);

                    if (defaultPolicy == null)
                    {
                        log.Warn($"{CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText} Custom scripts will not be applied.");
                        return EmptyScriptPolicy();
                    }

                    scriptPolicy = GetScriptPolicy(communicationStyle, defaultPolicy.MachineHealthCheckPolicy);

                    // Only one level of indirection is followed, so a default policy that itself
                    // says UseDefault stops here instead of looping.
                    if (scriptPolicy.RunType == MachineScriptPolicyRunType.UseDefault)
                    {
                        log.Warn("The default policy cannot itself inherit from default.");
                        return EmptyScriptPolicy();
                    }
                }

                return scriptPolicy;
            }
        }
    }
}
