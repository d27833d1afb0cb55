/*
 * Implements IExecutor with every member throwing NotImplementedException, including Dispose and
 * both accessors of TargetName. It satisfies the IExecutor type where one is required, but any
 * upload, raw script run or Calamari run made through it fails at once, before any argument is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class ExceptionThrowingExecutor : IExecutor
    {
        /// <summary>
        /// Throws even when disposed, so a using block or disposal path around this instance ends
        /// with NotImplementedException.
        /// </summary>
        public void Dispose()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reading TargetName throws, and so does setting it.
        /// </summary>
        public string TargetName { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        
        /// <summary>
        /// Throws before the package stream is read, so no data leaves the caller.
        /// </summary>
        public Task<UploadResult> UploadFile(string fileName, Halibut.DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// Throws immediately, so no script runs and the cancellation token is never observed.
        /// </summary>
        public Task<IActionHandlerResult> ExecuteRawScript(ScriptCollection scripts, IReadOnlyList<ScriptFile> files, bool isRaw, ITaskLog taskLog, CancellationToken cancellationToken, ScriptOutputActionHandler scriptOutputActionHandler, TimeSpan? isolationMutexTimeout = null, ExecutionIsolation isolationLevel = ExecutionIsolation.None, string? kubernetesScriptPodServiceAccountName = null)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// Throws immediately, so no Calamari command is started and none of the files, variables
        /// or manifest are used.
        /// </summary>
        public Task<IActionHandlerResult> ExecuteCalamari(CalamariFlavour flavour, string calamariCommand, IReadOnlyList<Argument> calamariArguments, IReadOnlyList<ScriptFile> files, IReadOnlyList<IDeploymentTool> deploymentTools, VariableCollection extraVariables, TargetManifest targetManifest, CalamariPlatformConstraint calamariPlatformConstraint, TimeSpan? mutexTimeout, string isolationMutexName, ITaskLog taskLog, ActionContainerDetails? actionContainerDetails, ScriptOutputActionHandler scriptOutputActionHandler, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
