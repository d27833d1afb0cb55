/*
 * Deploys a package to a Service Fabric cluster by building a start-script command from the
 * package's path on the server, the target manifest and the precondition checks. It narrows
 * account handling so that Azure account variables are added only when an account id is given.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Variables;
using CalvaDor.Orchestration.Calamari;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureServiceFabricAppActionHandler : AzurePackageActionHandlerBase
    {
        public AzureServiceFabricAppActionHandler(IScriptWorkspaceFactory workspaceFactory, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ILocalScriptRunner scriptRunner, IRelationalStore relationalStore, 
            IAzurePowerShellModuleConfiguration powerShellModuleConfiguration, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand) 
            : base(workspaceFactory, fileSystem, bundledPackageStore, scriptRunner, relationalStore, powerShellModuleConfiguration, localCalamari, taskContext, executeCommand)
        {
        }

        protected override StartScriptCommand CreateStartScriptCommand(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            return CommandFactory.DeployAzureServiceFabricApp(command.GetServerPackage().FullPath, targetManifest, preconditions);
        }

        /// <summary>
        /// Calls the base class only when the account id is non-blank; otherwise nothing is added.
        /// The cloud service handler instead falls back to subscription id variables in that case.
        /// </summary>
        protected override void ContributeAccountVariables(VariableCollection variables)
        {
            if (!string.IsNullOrWhiteSpace(variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Azure.AccountId)))
            {
                base.ContributeAccountVariables(variables);
            }
        }
    }
}
