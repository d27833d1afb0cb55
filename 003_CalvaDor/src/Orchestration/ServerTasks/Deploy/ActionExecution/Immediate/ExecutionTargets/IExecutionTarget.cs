/*
 * Disposable target that uploads files and runs a script command. It combines an
 * ExecuteScriptCommandBuilder with bootstrap scripts and returns a ScriptResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets
{
    public interface IExecutionTarget : IDisposable
    {
        Task<UploadResult> UploadFile(string fileName, Halibut.DataStream package, ITaskLog taskLog, CancellationToken cancellationToken);

        /// <summary>
        /// isRaw marks the scripts as raw, and scriptOutputActionHandler receives script output
        /// actions while the script runs.
        /// </summary>
        Task<ScriptResult> Execute(ExecuteScriptCommandBuilder commandBuilder,
            ScriptCollection bootstrapScripts,
            bool isRaw,
            ITaskLog taskLog,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken);
    }
}
