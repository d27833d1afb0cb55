/*
 * Runs a Calamari command on a target. It builds the command from a builder, resolves the
 * command's data file specs into concrete files, and forwards everything to the executor, together
 * with the task log, output handler and container details held by this instance. The container
 * details passed on come from this executor, not from the builder; the builder only decides
 * whether they are dropped for the run.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class CalamariCommandExecutor : ICalamariCommandExecutor
    {
        private readonly IExecutor executor;
        private readonly ITaskLog taskLog;

        private readonly ActionContainerDetails? actionContainerDetails;

        private readonly ScriptOutputActionHandler scriptOutputActionHandler;
        private readonly IScriptFileResolver scriptFileResolver;

        public CalamariCommandExecutor(IExecutor executor, ITaskLog taskLog, IScriptFileResolver scriptFileResolver, ActionContainerDetails? actionContainerDetails, ScriptOutputActionHandler scriptOutputActionHandler)
        {
            this.executor = executor;
            this.taskLog = taskLog;
            this.actionContainerDetails = actionContainerDetails;
            this.scriptOutputActionHandler = scriptOutputActionHandler;
            this.scriptFileResolver = scriptFileResolver;
        }
        
        public async Task<IActionHandlerResult> Execute(ICalamariCommandBuilder builder, CancellationToken cancellationToken)
        {
            var command = builder.Build();
            // The built manifest is turned back into a TargetManifest because ExecuteCalamari
            // takes that type.
            var targetManifest = new TargetManifest(command.TargetManifest.VariableCollection, command.TargetManifest.EncryptionKey);
            
            // The builder sets ShouldIgnoreActionContainerDetails when its own details are null.
            // When that flag is set, null replaces this executor's details for this run.
            return await executor.ExecuteCalamari(command.CalamariFlavour, command.Command, command.CalamariArguments, scriptFileResolver.Resolve(command.Files.ToArray()), 
                command.DeploymentTools, command.ExtraVariables, targetManifest, 
                command.CalamariPlatformConstraint, command.IsolationMutexTimeout, command.IsolationMutexName, taskLog, 
                command.ShouldIgnoreActionContainerDetails ? null : actionContainerDetails, scriptOutputActionHandler, cancellationToken);
        }
    }
}
