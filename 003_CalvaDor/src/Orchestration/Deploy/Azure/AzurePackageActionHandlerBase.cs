/*
 * Abstract layer between AzureActionHandlerBase and the Azure handlers that deploy a package: the
 * cloud service, resource group, Service Fabric app and web app handlers. It adds no behaviour of
 * its own. Its protected constructor forwards every dependency unchanged to the base class.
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

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public abstract class AzurePackageActionHandlerBase : AzureActionHandlerBase
    {
        protected AzurePackageActionHandlerBase(IScriptWorkspaceFactory workspaceFactory, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ILocalScriptRunner scriptRunner, IRelationalStore relationalStore,
            IAzurePowerShellModuleConfiguration powerShellModuleConfiguration, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand)
            : base(workspaceFactory, fileSystem, bundledPackageStore, scriptRunner, relationalStore, powerShellModuleConfiguration, localCalamari, taskContext, executeCommand)
        {
        }
    }
}
