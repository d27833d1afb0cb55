/*
 * Deploys to an Azure cloud service. The base AzureWorker receives the cloud service and the
 * shared services, and this subclass only supplies the deployment command.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public class AzureCloudServiceWorker : AzureWorker
    {
        public AzureCloudServiceWorker(AzureCloudService cloudService, IAzureCommandFactory commandFactory, ILocalScriptRunner localScriptRunner, IBundledPackageStore bundledPackageStore, IOctopusFileSystem fileSystem, ITaskContext taskContext, IMachineWideMutex machineWideMutex, AppVersion appVersion, IExecuteCommand executeCommand)
            : base(cloudService, commandFactory, localScriptRunner, bundledPackageStore, fileSystem, taskContext, machineWideMutex, appVersion, executeCommand)
        {
        }

        /// <summary>
        /// Hands the staged package's path on the remote machine to the command factory, which
        /// builds the cloud-service deployment script together with the manifest and the
        /// precondition checks.
        /// </summary>
        protected override StartScriptCommand GetDeploymentStartScriptCommand(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return CommandFactory.DeployAzureCloudService(stagedPackage.FullPathOnRemoteMachine, targetManifest, preconditionChecks);
        }
    }
}
