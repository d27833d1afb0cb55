/*
 * Specializes AzureWorker for Azure web app targets. Every operation except building the
 * deployment command is inherited, and the constructor only passes its dependencies through to the
 * base class. When a package is deployed, the base class asks this class for the start-script
 * command. That command is built by the Azure command factory from the staged package's path, the
 * target manifest and the preconditions.
 */
using Octopus.Core.Packages;
using Octopus.Core.Model.Variables;
using System.Collections.Generic;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public class AzureWebAppWorker : AzureWorker
    {
        public AzureWebAppWorker(
            AzureWebApp azureWebApp,
            IAzureCommandFactory commandFactory,
            ILocalScriptRunner localScriptRunner,
            IBundledPackageStore bundledPackageStore,
            IOctopusFileSystem fileSystem,
            ITaskContext taskContext,
            IMachineWideMutex machineWideMutex,
            AppVersion appVersion,
            IExecuteCommand executeCommand) :
            base(
                azureWebApp,
                commandFactory,
                localScriptRunner,
                bundledPackageStore,
                fileSystem,
                taskContext,
                machineWideMutex,
                appVersion,
                executeCommand)
        {
        }

        /// <summary>
        /// The staged package's FullPathOnRemoteMachine is passed as the package path; the
        /// preconditions are the base class's standard list.
        /// </summary>
        protected override StartScriptCommand GetDeploymentStartScriptCommand(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return CommandFactory.DeployAzureWebApp(stagedPackage.FullPathOnRemoteMachine, targetManifest, preconditionChecks);
        }
    }
}
