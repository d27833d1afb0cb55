/*
 * Common contract for running work on one target. It can upload a file, run raw scripts, or run a
 * Calamari command with files, deployment tools, extra variables, a target manifest, a platform
 * constraint and container details. It extends IDisposable, so whoever obtains an executor must
 * dispose it when finished. Both execute methods return an IActionHandlerResult and take a
 * ScriptOutputActionHandler that receives script output actions.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using ScriptFile = Octopus.Tentacle.Contracts.ScriptFile;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public interface IExecutor : System.IDisposable
    {
        string TargetName { get; }

        Task<UploadResult> UploadFile(string fileName, Halibut.DataStream package, ITaskLog taskLog, CancellationToken cancellationToken);

        /// <summary>
        /// The last three parameters are optional: isolationMutexTimeout defaults to null,
        /// isolationLevel to ExecutionIsolation.None and kubernetesScriptPodServiceAccountName to
        /// null. isRaw marks the scripts as raw.
        /// </summary>
        Task<IActionHandlerResult> ExecuteRawScript(ExecutionsV2.MessageContracts.ServiceBus.ScriptCollection scripts,
            IReadOnlyList<ScriptFile> files,
            bool isRaw,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            ScriptOutputActionHandler scriptOutputActionHandler,
            System.TimeSpan? isolationMutexTimeout = null,
            ExecutionIsolation isolationLevel = ExecutionIsolation.None,
            string kubernetesScriptPodServiceAccountName = null);

        /// <summary>
        /// Unlike ExecuteRawScript, no parameter has a default. The nullable mutexTimeout and
        /// isolationMutexName must still be passed, and the cancellation token comes last here
        /// rather than in the middle.
        /// </summary>
        Task<IActionHandlerResult> ExecuteCalamari(CalamariFlavour flavour,
            string calamariCommand,
            IReadOnlyList<CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.Argument> calamariArguments,
            IReadOnlyList<ScriptFile> files,
            IReadOnlyList<IDeploymentTool> deploymentTools,
            VariableCollection extraVariables,
            TargetManifest targetManifest,
            CalamariPlatformConstraint calamariPlatformConstraint,
            System.TimeSpan? mutexTimeout,
            string isolationMutexName,
            ITaskLog taskLog,
            ActionContainerDetails actionContainerDetails,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken);
    }
}
