/*
 * Deploys a package to an Azure Web App by building a start-script command from the package's path
 * on the server, the target manifest and the precondition checks. Account handling is inherited
 * unchanged, so unlike the cloud service and Service Fabric handlers it does not check the account
 * id variable first.
 */
using Nevermore;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Variables;
using CalvaDor.Orchestration.Calamari;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureWebAppActionHandler : AzurePackageActionHandlerBase
    {
        public AzureWebAppActionHandler(IScriptWorkspaceFactory workspaceFactory, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ILocalScriptRunner scriptRunner, IRelationalStore relationalStore, 
            IAzurePowerShellModuleConfiguration powerShellModuleConfiguration, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand) 
            : base(workspaceFactory, fileSystem, bundledPackageStore, scriptRunner, relationalStore, powerShellModuleConfiguration, localCalamari, taskContext, executeCommand)
        {
        }

        protected override StartScriptCommand CreateStartScriptCommand(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // FullPath is the location of the package copy held on the server, which is the file
            // the command deploys.
            return CommandFactory.DeployAzureWebApp(command.GetServerPackage().FullPath, targetManifest, preconditions);
        }       
    }
}
