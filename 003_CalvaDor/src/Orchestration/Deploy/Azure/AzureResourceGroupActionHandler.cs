/*
 * Builds the start-script command for an Azure resource group deployment from the target
 * manifest's variables: the template, its parameters and, when the template comes from a package,
 * that package's path on the server. Account variable handling is inherited unchanged.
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
    public class AzureResourceGroupActionHandler : AzurePackageActionHandlerBase
    {
        public AzureResourceGroupActionHandler(IScriptWorkspaceFactory workspaceFactory, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ILocalScriptRunner scriptRunner, IRelationalStore relationalStore, 
            IAzurePowerShellModuleConfiguration azurePowerShellConfiguration, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand) 
            : base(workspaceFactory, fileSystem, bundledPackageStore, scriptRunner, relationalStore, azurePowerShellConfiguration, localCalamari, taskContext, executeCommand)
        {

        }

        protected override StartScriptCommand CreateStartScriptCommand(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            var variables = targetManifest.GetVariables();
            // A missing TemplateSource falls back to the default '' and gives a null path. Only
            // 'Package' gives the server package's full path; the template and parameters
            // variables are passed either way.
            var templatePackageFilePath = variables.Get(SpecialVariables.Action.Azure.TemplateSource, "") == "Package"
                ? command.GetServerPackage().FullPath
                : null;
            return CommandFactory.DeployAzureResourceGroup(templatePackageFilePath, 
                variables.Get(SpecialVariables.Action.Azure.ResourceGroupTemplate),
                variables.Get(SpecialVariables.Action.Azure.ResourceGroupTemplateParameters),  
                targetManifest, preconditions);
        }
    }
}
