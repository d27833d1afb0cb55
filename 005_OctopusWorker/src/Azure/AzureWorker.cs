/*
 * Base for workers that act on Azure targets from this machine. Instead of sending commands to a
 * remote agent, they build script commands with an Azure command factory and run them through a
 * local script runner. Each script or deployment call builds its command, then passes a deferred
 * run of it and one shared list of preconditions to IExecuteCommand, which controls the actual
 * execution. Health checks call the Azure service directly. Operations that do not apply to Azure
 * return an empty result, succeed at once or throw InvalidOperationException. Subclasses supply
 * only the deployment command.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Model.Variables;
using Octopus.Diagnostics;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Shared.Versioning;
using Octopus.Worker.Common;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public abstract class AzureWorker : IWorker
    {
        private readonly IExecuteCommand executeCommand;
        private readonly IAzureService azureService;
        private readonly ILocalScriptRunner localScriptRunner;
        private readonly AppVersion appVersion;
        /// <summary>
        /// Built once per worker and passed with every command. It holds a single Azure Calamari
        /// check, fed by the bundled package store, the machine-wide mutex, the task context and
        /// the file system.
        /// </summary>
        readonly List<ITargetPreconditionCheck> standardPreconditions;

        protected abstract StartScriptCommand GetDeploymentStartScriptCommand(StagedPackage stagedPackage, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        protected AzureWorker(
            IAzureService azureService,
            IAzureCommandFactory commandFactory,
            ILocalScriptRunner localScriptRunner,
            IBundledPackageStore bundledPackageStore,
            IOctopusFileSystem fileSystem,
            ITaskContext taskContext,
            IMachineWideMutex machineWideMutex,
            AppVersion appVersion,
            IExecuteCommand executeCommand
            )
        {
            this.azureService = azureService;
            CommandFactory = commandFactory;
            this.localScriptRunner = localScriptRunner;
            this.appVersion = appVersion;
            this.executeCommand = executeCommand;
            standardPreconditions =
                new List<ITargetPreconditionCheck>
                    {
                        new AzureCalamariTargetPreconditionCheck(bundledPackageStore, machineWideMutex, taskContext, fileSystem)
                    };
        }

        /// <summary>
        /// Connectivity and health are the same check here, because the Azure service is called
        /// directly.
        /// </summary>
        public ScriptResult CheckConnectivity()
        {
            return CheckHealth();
        }

        /// <summary>
        /// A failing azureService.CheckHealth throws, so the result below is built only when the
        /// target was reached. TentacleVersion reports this application's version, and the Calamari
        /// flag is always True because no Calamari update step applies.
        /// </summary>
        public ScriptResult CheckHealth()
        {
            azureService.CheckHealth();

            var result = ImmediateSuccessfulResult();
            result.OutputVariables["TentacleVersion"] = appVersion.ToString();
            result.OutputVariables[SpecialVariables.HasLatestCalamariVersion] = true.ToString();

            return result;
        }

        /// <summary>
        /// Upgrading and updating Calamari have nothing to do on Azure targets, so both return
        /// ScriptResult.Nothing().
        /// </summary>
        public ScriptResult Upgrade(TargetManifest targetManifest)
        {
            return ScriptResult.Nothing();
        }

        public ScriptResult UpdateCalamari()
        {
            return ScriptResult.Nothing();
        }

        /// <summary>
        /// No script runs against the target; the check is asked to resolve its own failure.
        /// </summary>
        public ScriptResult ExecutePrecondition(ITargetPreconditionCheck targetPreconditionCheck)
        {
            return targetPreconditionCheck.ResolvePreconditionFailure();
        }

        public ScriptResult ImportCertificate(TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot import certificates on Azure endpoints");
        }

        /// <summary>
        /// The package is always downloaded to this machine, and the delta, download-location,
        /// raw-scripting and context arguments are not read. Any mix of flags yields the same
        /// StagedPackage, built from the download's metadata, path, hash and size.
        /// </summary>
        public StagedPackage StagePackage(PackageIdentifier packageIdentifier, IDeploymentPackageDownloader deploymentPackageDownloader, bool deltaCompressionEnabled, bool downloadOnDeploymentTarget, bool isRawScriping, PackageAcquisitionContext context)
        {
            var package = deploymentPackageDownloader.DownloadPackage(packageIdentifier);
            return new StagedPackage(package.Metadata, package.FullPath, package.Hash, package.Size);
        }

        public ScriptResult RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, bool isViaConsole)
        {
            // The manifest's variable collection is changed in place before the command is built
            // from the same manifest. BypassDeploymentMutex keeps any value already set and
            // becomes True when absent.
            var variables = targetManifest.VariableCollection;
            variables.Add(SpecialVariables.BypassDeploymentMutex, variables.GetAfterConvertingToDictionarySlow(SpecialVariables.BypassDeploymentMutex) ?? Boolean.TrueString);
            log.Info($"Executing script targeting '{variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Machine.Name)}'. Script is executing on '{Environment.MachineName}'");

            // The same precondition list goes into the command and into the execution wrapper.
            return ExecuteCommand(CommandFactory.RunScript(scriptBody, syntax, targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult RunScriptRaw(string scriptBody)
        {
            throw new InvalidOperationException("Cannot run raw scripts on Azure endpoints");
        }

        /// <summary>
        /// Follows the same steps as RunScript, but the command is built from the staged package's
        /// path, the script file name and its parameters.
        /// </summary>
        public ScriptResult RunScriptFromPackage(StagedPackage stagedPackage, string scriptFileName, string scriptParameters, TargetManifest targetManifest)
        {
            var variables = targetManifest.VariableCollection;
            variables.Add(SpecialVariables.BypassDeploymentMutex, variables.GetAfterConvertingToDictionarySlow(SpecialVariables.BypassDeploymentMutex) ?? Boolean.TrueString);
            log.Info($"Executing script targeting '{variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Machine.Name)}'. Script is executing on '{Environment.MachineName}'");

            return ExecuteCommand(CommandFactory.RunScriptFromPackage(stagedPackage.FullPathOnRemoteMachine, scriptFileName, scriptParameters, targetManifest, standardPreconditions), standardPreconditions);
        }

        /// <summary>
        /// Retention is not applied here; the call logs that and returns a success with exit code
        /// 0.
        /// </summary>
        public ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            log.Verbose("Retention-policy is not implemented for Azure WebApp endpoints");
            return ImmediateSuccessfulResult();
        }

        /// <summary>
        /// Logs a warning, lets the subclass build the deployment command for the staged package,
        /// then runs it like any other command.
        /// </summary>
        public ScriptResult DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            log.Warn("Azure Targets have been deprecated. Please migrate to Azure Steps: http://docs.example/MigrateAzureTargets");
            var command = GetDeploymentStartScriptCommand(stagedPackage, targetManifest, standardPreconditions);
            return ExecuteCommand(command, standardPreconditions);
        }

        protected IAzureCommandFactory CommandFactory { get; private set; }

        /// <summary>
        /// The run is wrapped in a lambda so IExecuteCommand decides when it starts, with the
        /// precondition checks at hand.
        /// </summary>
        private ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return executeCommand.ExecuteCommand(() => localScriptRunner.Run(command), preconditionChecks);
        }

        /// <summary>
        /// Exit code 0 with an empty output filter, used where nothing needs to run on the target.
        /// </summary>
        private static ScriptResult ImmediateSuccessfulResult()
        {
            return new ScriptResult(0, new ScriptOutputFilter()) { };
        }

        private readonly ILog log = Log.Octopus();

        public ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot transfer packages on Azure endpoints");
        }
    }
}
