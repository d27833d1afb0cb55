/*
 * Extends IExecutionTarget for SSH bash with an Execute overload that takes an IScriptOutputFilter
 * instead of a ScriptOutputActionHandler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Client.Scripts.Models.Builders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets
{
    public interface ISshBashExecutionTarget : IExecutionTarget, IDisposable
    {
        /// <summary>
        /// The overloads differ only in the fifth parameter's type, so a literal null there is
        /// ambiguous and needs a cast to pick one.
        /// </summary>
        Task<ScriptResult> Execute(ExecuteScriptCommandBuilder commandBuilder,
            ScriptCollection bootstrapScripts,
            bool isRaw,
            ITaskLog taskLog,
            IScriptOutputFilter scriptOutputFilter,
            CancellationToken cancellationToken);
    }
}
