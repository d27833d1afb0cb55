/*
 * Reads a machine's health check policy and resolves its custom health check scripts for
 * PowerShell and Bash. Both lookups go through the unit-of-work executor against the machine
 * policy document store. Script bodies are copied from the default machine policy for any shell
 * whose run type is set to inherit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;
 
namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class MachinePolicyHealthCheck
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public MachinePolicyHealthCheck(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// A blank or whitespace policy id is logged as a warning and then thrown as
        /// InvalidOperationException. Otherwise the policy is loaded by id and only its health
        /// check part is returned.
        /// </summary>
        public async Task<MachineHealthCheckPolicy> GetMachineHealthCheckPolicy(Machine machine, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(machine.MachinePolicyId))
            {
                taskLog.Warn($"Failed to find a machine policy for {machine.Name} (this should not happen).");
                throw new InvalidOperationException($"Failed to find a machine policy for {machine.Name} (this should not happen).");
            }

            var machinePolicy = await unitOfWorkExecutor.Execute<IDocumentStore<MachinePolicy, string>, MachinePolicy>(async (machinePolicyDocumentStore, ct) => await machinePolicyDocumentStore.GetAsync(machine.MachinePolicyId, ct), cancellationToken, "GetMachineHealthCheckPolicy");
            return machinePolicy.MachineHealthCheckPolicy;
        }

        /// <summary>
        /// The dictionary starts with the policy's own bodies for both shells. The default policy
        /// is queried only when at least one shell inherits. Example: PowerShell set to
        /// InheritFromDefault and Bash set to a custom body give the default's PowerShell body and
        /// the policy's own Bash body.
        /// </summary>
        public async Task<Dictionary<ScriptSyntax, string>> GetCustomHealthCheckScripts(MachineHealthCheckPolicy machineHealthCheckPolicy, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var customHealthCheckScripts = new Dictionary<ScriptSyntax, string>
            {
                [ScriptSyntax.PowerShell] = machineHealthCheckPolicy.PowerShellHealthCheckPolicy.ScriptBody,
                [ScriptSyntax.Bash] = machineHealthCheckPolicy.BashHealthCheckPolicy.ScriptBody
            };

            if (machineHealthCheckPolicy.PowerShellHealthCheckPolicy.RunType == MachineScriptPolicyRunType.InheritFromDefault ||
                machineHealthCheckPolicy.BashHealthCheckPolicy.RunType == MachineScriptPolicyRunType.InheritFromDefault)
            {
                await InheritScriptsFromDefaultPolicy(customHealthCheckScripts, machineHealthCheckPolicy, taskLog, cancellationToken);
            }

            return customHealthCheckScripts;
        }

        /// <summary>
        /// Takes the first machine policy flagged IsDefault and overwrites only the entries whose
        /// run type inherits.
        /// </summary>
        private async Task InheritScriptsFromDefaultPolicy(IDictionary<ScriptSyntax, string> customHealthCheckScripts, MachineHealthCheckPolicy machineHealthCheckPolicy, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var defaultMachinePolicy = await unitOfWorkExecutor.Execute<IDocumentStore<MachinePolicy, string>, MachinePolicy>(async (machinePolicyDocumentStore, ct) => await machinePolicyDocumentStore.Query()
                .Where(x => x.IsDefault)
                .FirstOrDefaultAsync(ct), cancellationToken, "InheritScriptsFromDefaultPolicy");

            // A missing default policy only produces a warning. Execution continues, so inheriting
            // entries become empty strings below while non-inheriting entries keep their own
            // bodies.
            if (defaultMachinePolicy == null)
            {
                taskLog.Warn($"{CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText} Custom scripts will not be applied.");
            }

            if (machineHealthCheckPolicy.PowerShellHealthCheckPolicy.RunType == MachineScriptPolicyRunType.InheritFromDefault)
            {
                customHealthCheckScripts[ScriptSyntax.PowerShell] = defaultMachinePolicy?.MachineHealthCheckPolicy.PowerShellHealthCheckPolicy.ScriptBody ?? string.Empty;
            }

            if (machineHealthCheckPolicy.BashHealthCheckPolicy.RunType == MachineScriptPolicyRunType.InheritFromDefault)
            {
                customHealthCheckScripts[ScriptSyntax.Bash] = defaultMachinePolicy?.MachineHealthCheckPolicy.BashHealthCheckPolicy.ScriptBody ?? string.Empty;
            }
        }
    }
}
