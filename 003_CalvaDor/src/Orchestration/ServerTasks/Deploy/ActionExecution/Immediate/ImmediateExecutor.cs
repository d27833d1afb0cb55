/*
 * Runs scripts and Calamari commands against a single execution target and installs any deployment
 * tool packages that a run reports as missing. ExecuteCalamari opens a child log that masks the
 * extra variables' sensitive values. It runs any pre-check scripts through ExecuteRawScript and
 * turns their service messages into target details. It then builds the bootstrapper arguments and
 * hands them to RunOnTarget. RunOnTarget runs the bootstrapper up to three times; after a run that
 * asks for tools, ResolveRequiredToolsMessages resolves the packages and InstallDeploymentPackage
 * extracts each one under a process-wide mutex keyed by package and target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.MessageContracts.ExecutionsV2;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate
{
    /// <summary>
    /// Executor bound to one target: every script run, upload and tool extraction goes through the
    /// executionTarget given at construction, and disposing the executor disposes that target.
    /// </summary>
    public class ImmediateExecutor : IExecutor
    {
        /// <summary>
        /// Its parameters match the per-target constructor arguments; the remaining services taken
        /// by the constructor are not part of this signature.
        /// </summary>
        public delegate ImmediateExecutor Factory(string targetId, string targetName, SpaceId spaceId, IExecutionTarget executionTarget, IReadOnlyList<IBootstrapperScriptGenerator> bootstrapperScriptGenerators, IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory);

        /// <summary>
        /// Used in the mutex key for tool extraction and in diagnostic log lines, so extraction of
        /// one package is serialised per target rather than globally.
        /// </summary>
        private readonly string targetId;
        private readonly SpaceId spaceId;
        private readonly IExecutionTarget executionTarget;
        private readonly IReadOnlyList<IBootstrapperScriptGenerator> bootstrapperScriptGenerators;
        private readonly IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory;
        /// <summary>
        /// Supplies the package stream for an extraction and reports whether that stream is a diff
        /// against a previously acquired package.
        /// </summary>
        private readonly IDiffableBundledPackageStore diffableBundledPackageStore;
        /// <summary>
        /// Its CancellationToken, not the per-call token, guards the mutex wait and the
        /// cancellation checks during tool installation.
        /// </summary>
        private readonly ITaskContext taskContext;
        /// <summary>
        /// Held across the whole check-and-extract sequence in InstallDeploymentPackage so
        /// concurrent tasks do not extract the same package to the same target at once.
        /// </summary>
        private readonly IProcessWideMutex processWideMutex;
        private readonly IDeploymentPackageResolverFactory deploymentPackageResolverFactory;
        /// <summary>
        /// Produces the bootstrapper scripts, arguments, files, platform and isolation settings
        /// that RunOnTarget sends on every attempt.
        /// </summary>
        private readonly RunOnTargetArgumentsBuilder runOnTargetArgumentsBuilder;
        /// <summary>
        /// Converts pre-check service messages into the ExecutionTargetDetails that the arguments
        /// builder and the tool package resolver consume.
        /// </summary>
        private readonly IPrecheckServiceMessageProcessor precheckServiceMessageProcessor;
        private readonly ILogger logger;

        /// <summary>
        /// Only stores dependencies; targetName is exposed through TargetName and appears in the
        /// mutex contention message shown to other waiters.
        /// </summary>
        public ImmediateExecutor(
            string targetId,
            string targetName,
            SpaceId spaceId,
            IExecutionTarget executionTarget,
            IReadOnlyList<IBootstrapperScriptGenerator> bootstrapperScriptGenerators,
            IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory,
            IDeploymentPackageResolverFactory deploymentPackageResolverFactory,
            IDiffableBundledPackageStore diffableBundledPackageStore,
            ITaskContext taskContext,
            IProcessWideMutex processWideMutex,
            RunOnTargetArgumentsBuilder runOnTargetArgumentsBuilder,
            IPrecheckServiceMessageProcessor precheckServiceMessageProcessor,
            ILogger logger)
        {
            TargetName = targetName;
            this.targetId = targetId;
            this.spaceId = spaceId;
            this.executionTarget = executionTarget;
            this.bootstrapperScriptGenerators = bootstrapperScriptGenerators;
            this.executeScriptCommandBuilderFactory = executeScriptCommandBuilderFactory;
            this.deploymentPackageResolverFactory = deploymentPackageResolverFactory;
            this.diffableBundledPackageStore = diffableBundledPackageStore;
            this.taskContext = taskContext;
            this.processWideMutex = processWideMutex;
            this.runOnTargetArgumentsBuilder = runOnTargetArgumentsBuilder;
            this.precheckServiceMessageProcessor = precheckServiceMessageProcessor;
            this.logger = logger;
        }

        public string TargetName { get; }

        /// <summary>
        /// Pass-through to the target with no retry or mutex.
        /// </summary>
        public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            return await executionTarget.UploadFile(fileName, package, taskLog, cancellationToken);
        }

        /// <summary>
        /// Builds a fresh command builder per call and runs the scripts on the target, converting
        /// the ScriptResult (including its service messages) into an action handler result.
        /// </summary>
        public async Task<IActionHandlerResult> ExecuteRawScript(
            ScriptCollection scripts,
            IReadOnlyList<ScriptFile> files,
            bool isRaw,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            ScriptOutputActionHandler scriptOutputActionHandler,
            TimeSpan? isolationMutexTimeout = null,
            ExecutionIsolation isolationLevel = ExecutionIsolation.None,
            string? kubernetesScriptPodServiceAccountName = null)
        {
            // Any isolation level other than None maps to full isolation, so the two-value
            // ExecutionIsolation collapses onto the builder's isolation levels.
            var builder = executeScriptCommandBuilderFactory.Create()
                .WithFiles(files)
                .WithIsolationLevel(isolationLevel == ExecutionIsolation.None
                    ? ScriptIsolationLevel.NoIsolation
                    : ScriptIsolationLevel.FullIsolation)
                // Raw scripts only ever run in a POST_DEPLOY context which always has a mutex name of RunningScript.
                .WithIsolationMutexName("RunningScript");
            // When no timeout is given, the builder's own default timeout is left in place.
            if (isolationMutexTimeout.HasValue)
            {
                builder.WithIsolationMutexTimeout(isolationMutexTimeout.Value);
            }

            // The service account is applied only when both the builder is the Kubernetes variant
            // and a name was supplied; for other targets the argument has no effect.
            if (builder is ExecuteKubernetesScriptCommandBuilder kubernetesBuilder && kubernetesScriptPodServiceAccountName != null)
            {
                kubernetesBuilder.WithScriptPodServiceAccountName(kubernetesScriptPodServiceAccountName);
            }

            // The isRaw flag is forwarded unchanged; pre-check scripts pass true here.
            var result = await executionTarget.Execute(builder, scripts, isRaw, taskLog, scriptOutputActionHandler, cancellationToken);
            return ScriptActionHandlerResult.FromScriptResult(result);
        }

        /// <summary>
        /// Order matters: pre-checks must finish first because their service messages become the
        /// target details that both the argument builder and any later tool resolution depend on.
        /// </summary>
        public async Task<IActionHandlerResult> ExecuteCalamari(
            CalamariFlavour calamariFlavour,
            string calamariCommand,
            IReadOnlyList<Argument> calamariArguments,
            IReadOnlyList<ScriptFile> files,
            IReadOnlyList<IDeploymentTool> deploymentTools,
            VariableCollection extraVariables,
            TargetManifest targetManifest,
            CalamariPlatformConstraint calamariPlatformConstraint,
            TimeSpan? isolationMutexTimeout,
            string isolationMutexName,
            ITaskLog taskLog,
            ActionContainerDetails actionContainerDetails,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken)
        {
            // StartActivity returns null when nothing is listening, which is why every SetTag is
            // null-conditional.
            using var activity = ActivitySources.Default.StartActivity(nameof(ExecuteCalamari), ActivityKind.Internal);
            activity?.SetTag("octopus.tasks.calamari.command", calamariCommand);
            // Records the total byte length of the caller's files, not a file count; an empty list
            // records zero.
            activity?.SetTag("octopus.tasks.calamari.files_size", files.Sum(f => f.Contents.Length));
            activity?.SetTag("octopus.tasks.calamari.extra_variable_count", extraVariables.Count);
            activity?.SetTag("octopus.tasks.calamari.target_manifest_variable_count", targetManifest.VariableCollection.Count);

            // Output in this child context masks the extra variables' sensitive values, so later
            // script output and tool-extraction logs written through it are masked too.
            var childTaskLog = taskLog.ChildContext(
                new TaskLogStateId(),
                extraVariables.GetSensitiveValues()
            );

            // Yields an empty list when there are no pre-check scripts, so the processor still
            // runs and produces target details from nothing.
            var precheckServiceMessages = await ExecutePreCheckScripts(childTaskLog, isolationMutexTimeout, scriptOutputActionHandler, cancellationToken);
            var executionTargetDetails = precheckServiceMessageProcessor.Process(precheckServiceMessages, childTaskLog);

            // Both the parent log and the child log are handed over.
            var runOnTargetArguments = await runOnTargetArgumentsBuilder.Build(
                bootstrapperScriptGenerators, calamariFlavour, calamariCommand, calamariArguments,
                deploymentTools, extraVariables, targetManifest, calamariPlatformConstraint,
                taskLog, executionTargetDetails, childTaskLog, actionContainerDetails, cancellationToken);

            var runOnTargetResult = await RunOnTarget(
                runOnTargetArguments,
                files,
                isolationMutexTimeout,
                isolationMutexName,
                calamariFlavour,
                deploymentTools,
                calamariPlatformConstraint,
                childTaskLog,
                scriptOutputActionHandler,
                cancellationToken);

            // Flushed only after RunOnTarget returns normally, so buffered child output is written
            // before the result goes back to the caller.
            childTaskLog.Flush();
            return runOnTargetResult;
        }

        /// <summary>
        /// Runs the generators' pre-check scripts as raw scripts with no extra files and collects
        /// their service messages.
        /// </summary>
        async Task<List<ServiceMessage>> ExecutePreCheckScripts(
            ITaskLog childTaskLog,
            TimeSpan? isolationMutexTimeout,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken)
        {
            var preCheckScripts = bootstrapperScriptGenerators.GetPreCheckScripts();
            var precheckServiceMessages = new List<ServiceMessage>();

            if (preCheckScripts.Any())
            {
                // No isolation level is passed, so these run with no isolation under the fixed
                // RunningScript mutex name, honouring only the caller's timeout.
                var preCheckResult = await ExecuteRawScript(
                    preCheckScripts,
                    Array.Empty<ScriptFile>(),
                    true,
                    childTaskLog,
                    cancellationToken,
                    scriptOutputActionHandler,
                    isolationMutexTimeout);

                precheckServiceMessages.AddRange(preCheckResult.ServiceMessages);
            }

            return precheckServiceMessages;
        }

        /// <summary>
        /// Runs the bootstrapper and, whenever the run reports required deployment tools, installs
        /// them and runs again. For example, pass 1 reports tool X missing, X is extracted and
        /// attempt becomes 2; pass 2 reports nothing and its result is returned, whether it
        /// succeeded or failed.
        /// </summary>
        async Task<ActionHandlerResult> RunOnTarget(
            RunOnTargetArguments runOnTargetArguments,
            IReadOnlyList<ScriptFile> files,
            TimeSpan? isolationMutexTimeout,
            string isolationMutexName,
            CalamariFlavour flavour,
            IReadOnlyList<IDeploymentTool> deploymentTools,
            CalamariPlatformConstraint calamariPlatformConstraint,
            ITaskLog taskLog,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken)
        {
            var attempt = 1;
            // At most three runs; a third run that still requests tools falls through to the
            // exception below.
            while (attempt <= 3)
            {
                // Checked before each pass so a cancelled task does not start another run on the
                // target.
                cancellationToken.ThrowIfCancellationRequested();

                // Generated files are rebuilt from their byte arrays on every pass, giving each
                // attempt new DataStream instances, and are placed ahead of the caller's files.
                var allFiles = runOnTargetArguments.AllFiles
                    .Select(f => new ScriptFile(f.Name, DataStream.FromBytes(f.Content)))
                    .Concat(files);

                var builder = executeScriptCommandBuilderFactory.Create()
                    .WithArguments(runOnTargetArguments.BootstrapperArguments)
                    .WithFiles(allFiles)
                    .WithIsolationMutexName(isolationMutexName);

                // Kubernetes targets additionally get the container image settings from the
                // action's container details, the script pod service account, and a pod platform
                // resolved from the pre-check target details.
                if (builder is ExecuteKubernetesScriptCommandBuilder kubernetesBuilder)
                {
                    var kubernetesImageConfiguration = runOnTargetArguments.ActionContainerDetails.GetKubernetesImageConfiguration();
                    var scriptPodNodeOs = runOnTargetArguments.ExecutionTargetDetails.ResolveTargetPlatform();
                    kubernetesBuilder.WithOptionalKubernetesImageConfiguration(kubernetesImageConfiguration)
                        .WithScriptPodServiceAccountName(runOnTargetArguments.KubernetesScriptPodServiceAccountName)
                        .WithScriptPodPlatform(scriptPodNodeOs);

                    // The auth context is optional and is only applied when the argument builder
                    // produced one.
                    if (runOnTargetArguments.AuthContext != null)
                    {
                        kubernetesBuilder.WithAuthContext(runOnTargetArguments.AuthContext);
                    }
                }

                // When the arguments carry no isolation level, the builder's default is kept.
                if (runOnTargetArguments.IsolationLevel is not null)
                    builder.WithIsolationLevel(runOnTargetArguments.IsolationLevel.Value);
                if (isolationMutexTimeout != null)
                    builder.WithIsolationMutexTimeout(isolationMutexTimeout.Value);
                var result = await executionTarget.Execute(
                    builder,
                    runOnTargetArguments.FinalBootstrapperScripts,
                    isRaw: false,
                    taskLog,
                    scriptOutputActionHandler,
                    cancellationToken);

                // True only when the run asked for at least one tool and all of them were
                // installed, which is what makes the loop run the bootstrapper again.
                var serviceMessagesHaveBeenResolved = await ResolveRequiredToolsMessages(
                    result.ServiceMessages,
                    runOnTargetArguments.Platform,
                    runOnTargetArguments.BootstrapperScriptGenerator,
                    flavour,
                    deploymentTools,
                    runOnTargetArguments.ExecutionTargetDetails,
                    calamariPlatformConstraint,
                    taskLog,
                    scriptOutputActionHandler,
                    cancellationToken);

                // No tools were requested, so this run's result is final.
                if (!serviceMessagesHaveBeenResolved)
                    return ScriptActionHandlerResult.FromScriptResult(result);

                attempt++;
            }

            // Reached only when all three runs asked for tools.
            throw ImmediateExecutorSubController.GetActivityFailedExceptionForTooManyAttemptsToResolvePreconditions();
        }

        /// <summary>
        /// Returns false when the service messages name no required tools; otherwise installs every
        /// requested tool and returns true. The resolver is created fresh per call, and all
        /// packages are resolved once against the flavour, tools, platform and target details
        /// before the required list is walked.
        /// </summary>
        async Task<bool> ResolveRequiredToolsMessages(
            List<ServiceMessage> serviceMessages,
            string toolsPlatform,
            IBootstrapperScriptGenerator bootstrapperScriptGenerator,
            CalamariFlavour calamariFlavour,
            IReadOnlyList<IDeploymentTool> deploymentTools,
            ExecutionTargetDetails executionTargetDetails,
            CalamariPlatformConstraint calamariPlatformConstraint,
            ITaskLog taskLog,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken)
        {
            var requiredDeploymentTools = serviceMessages.GetRequiredDeploymentTools().ToArray();

            if (requiredDeploymentTools.None())
            {
                return false;
            }

            var packageResolver = deploymentPackageResolverFactory.Create();
            var resolvedDeploymentPackages = packageResolver.ResolveAll(calamariFlavour, deploymentTools, toolsPlatform, executionTargetDetails, calamariPlatformConstraint, taskLog);

            foreach (var requiredTool in requiredDeploymentTools)
            {
                // Tools are matched by ToolFlavourId; a requested tool with no resolved version
                // stops the whole action with an exception rather than being skipped.
                var packageVersion = resolvedDeploymentPackages.GetDeploymentPackageVersion(requiredTool.ToolFlavourId);
                if (packageVersion == null)
                {
                    throw ImmediateExecutorSubController.GetExceptionForMissingToolPackage(requiredTool.ToolFlavourId);
                }

                // we need to extract the package to the calamari directory before we start the deployment
                await InstallDeploymentPackage(packageVersion, resolvedDeploymentPackages.OctoDiff, bootstrapperScriptGenerator, taskLog, scriptOutputActionHandler, cancellationToken, requiredTool.PreviouslyAcquiredPackage);
            }

            return true;
        }

        /// <summary>
        /// Extracts one tool package onto the target while holding a mutex keyed by package and
        /// target. After taking the mutex it checks again whether another task already installed
        /// the package. It then retries extraction, falling back from a diff to the full package
        /// when the diff step fails.
        /// </summary>
        async Task InstallDeploymentPackage(
            IDeploymentPackageVersion packageVersion,
            OctoDiffPackageVersion octoDiff,
            IBootstrapperScriptGenerator bootstrapperScriptGenerator,
            ITaskLog taskLog,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken,
            PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage
        )
        {
            using var activity = ActivitySources.Default.StartActivity($"{nameof(ImmediateExecutor)}.{nameof(this.InstallDeploymentPackage)}", ActivityKind.Internal);
            activity?.SetTag("octopus.tasks.package_id", packageVersion.PackageId);

            taskLog.Info($"The version {packageVersion.Version} of the {packageVersion.PackageId} tool has not been extracted, it will be extracted automatically.");

            logger.Verbose("Starting installation of deployment package {PackageId} version {Version} for target {TargetId}",
                packageVersion.PackageId, packageVersion.Version, targetId);

            // Uses the task-wide token, distinct from the cancellationToken passed in, which is
            // only forwarded to the script and extraction calls.
            taskContext.CancellationToken.ThrowIfCancellationRequested();

            logger.Verbose("Attempting to acquire mutex for {PackageId}.{TargetId}", packageVersion.PackageId, targetId);
            // The key is the package id, a dot and the target id, so the same package extracted to
            // different targets proceeds in parallel while a second task for the same pair waits
            // and sees the given message.
            using (await processWideMutex.AcquireAsync(packageVersion.PackageId + "." + targetId,
                       $"{packageVersion.PackageId} extraction for {TargetName} is already in progress.", taskContext.CancellationToken, taskLog))
            {
                try
                {
                    logger.Verbose("Mutex acquired for {PackageId}.{TargetId}, checking if package was installed while waiting",
                        packageVersion.PackageId, targetId);
                    // verify that the package hasn't been installed while we were waiting for the lock
                    if (await HasDeploymentPackageBeenInstalledWhileWaitingForLock(packageVersion, bootstrapperScriptGenerator, taskLog, scriptOutputActionHandler, cancellationToken))
                    {
                        activity?.SetTag("octopus.execution.deployment_package.was_installed_while_waiting_for_lock", "true");
                        logger.Verbose("Package {PackageId} version {Version} was already installed while waiting for lock, skipping installation",
                            packageVersion.PackageId, packageVersion.Version);
                        return;
                    }

                    logger.Verbose("Package {PackageId} version {Version} not yet installed, proceeding with installation",
                        packageVersion.PackageId, packageVersion.Version);
                    // Counts extraction attempts; it drives both the retry limit and the final
                    // success log.
                    int installAttempts = 0;

                    ScriptResult installResponse;
                    do
                    {
                        taskContext.CancellationToken.ThrowIfCancellationRequested();
                        installAttempts++;
                        logger.Verbose("Installation attempt {Attempt} for {PackageId} version {Version}",
                            installAttempts, packageVersion.PackageId, packageVersion.Version);
                        var messageText = "Uploading " + packageVersion.PackageId + " package, version " + packageVersion.Version;
                        // A new stream is obtained on every attempt, and utilizingDiff tells
                        // whether it is a diff against previouslyAcquiredPackage.
                        var (packageStream, utilizingDiff) = await diffableBundledPackageStore.GetStream(packageVersion, bootstrapperScriptGenerator, previouslyAcquiredPackage, taskLog, cancellationToken);
                        try
                        {
                            logger.Verbose("Extracting {PackageId} version {Version} (utilizing diff: {UtilizingDiff})",
                                packageVersion.PackageId, packageVersion.Version, utilizingDiff);
                            // The previous package is passed only when the stream really is a
                            // diff, so a full-package stream is never applied as a diff.
                            installResponse = await bootstrapperScriptGenerator.ToolExtractionStrategy.Extract(
                                executionTarget,
                                executeScriptCommandBuilderFactory,
                                bootstrapperScriptGenerator,
                                packageVersion,
                                packageStream,
                                progress => taskLog.UpdateProgress(progress, messageText),
                                spaceId,
                                taskContext.TaskId.ToServerTaskId(),
                                taskLog,
                                scriptOutputActionHandler,
                                octoDiff,
                                utilizingDiff ? previouslyAcquiredPackage : null,
                                cancellationToken
                            );
                        }
                        finally
                        {
                            // The stream is disposed even when Extract throws, before any retry
                            // opens a new one.
                            await packageStream.DisposeAsync();
                        }

                        if (installResponse.WasUnsuccessful)
                        {
                            // If the diff process failed, we need to disable diffing and resend
                            if (installResponse.ServiceMessages.Any(d => d.Name.Equals(BootstrapperServiceMessages.DiffProcessFailed.MessageName)))
                            {
                                previouslyAcquiredPackage = null;
                                logger.Verbose("Tooling diff process failed for {PackageId} version {Version}, will retry with full package",
                                    packageVersion.PackageId, packageVersion.Version);
                                taskLog.Verbose("Tooling diff process failed, will send the whole package");
                            }
                        }
                    } while (installResponse.WasUnsuccessful && installAttempts <= 3);

                    // The last response is passed on whether the loop ended on success or on
                    // exhausted attempts.
                    ImmediateExecutorSubController.ProcessScriptResult(installResponse);

                    logger.Verbose("Successfully extracted {PackageId} version {Version} after {Attempts} attempt(s), releasing mutex",
                        packageVersion.PackageId, packageVersion.Version, installAttempts);
                    taskLog.Info($"Version {packageVersion.Version} of the {packageVersion.PackageId} tool has been extracted successfully");
                }
                finally
                {
                    // This log is written just before the using block disposes the acquired
                    // handle.
                    logger.Verbose("Mutex released for {PackageId}.{TargetId}", packageVersion.PackageId, targetId);
                }
            }
        }

        /// <summary>
        /// Runs the generator's package-check fragment on the target and reports whether the
        /// package no longer needs installing. A result without a deployment-tool-required message
        /// counts as installed. Otherwise the result goes through ProcessScriptResult and false is
        /// returned.
        /// </summary>
        async Task<bool> HasDeploymentPackageBeenInstalledWhileWaitingForLock(
            IDeploymentPackageVersion packageVersion,
            IBootstrapperScriptGenerator bootstrapperScriptGenerator,
            ITaskLog taskLog,
            ScriptOutputActionHandler scriptOutputActionHandler,
            CancellationToken cancellationToken)
        {
            taskContext.CancellationToken.ThrowIfCancellationRequested();

            using var activity = ActivitySources.Default.StartActivity($"{nameof(ImmediateExecutor)}.{nameof(HasDeploymentPackageBeenInstalledWhileWaitingForLock)}",
                ActivityKind.Internal);

            var scriptCollection = bootstrapperScriptGenerator.GetPackageCheckFragment(packageVersion);
            // The check runs without isolation, with the package id as its mutex name.
            var builder = executeScriptCommandBuilderFactory.Create()
                .WithNoIsolationLevel()
                .WithIsolationMutexName(packageVersion.PackageId);

            var scriptResult = await executionTarget.Execute(
                builder,
                scriptCollection,
                isRaw: false,
                taskLog,
                scriptOutputActionHandler,
                cancellationToken
            );

            // Installed is judged only by the absence of that service message, not by the script's
            // exit status.
            if (scriptResult.ServiceMessages.DoesNotContainDeploymentToolRequiredMessage())
            {
                logger.Verbose("Package {PackageId} version {Version} was already installed by another thread",
                    packageVersion.PackageId, packageVersion.Version);
                taskLog.Info($"Version {packageVersion.Version} of the {packageVersion.PackageId} tool has been installed since the last check");
                return true;
            }

            logger.Verbose("Package {PackageId} version {Version} still needs to be installed",
                packageVersion.PackageId, packageVersion.Version);
            // although the package check failed, the actual result may have been successful (meaning no install is needed)
            ImmediateExecutorSubController.ProcessScriptResult(scriptResult);
            return false;
        }

        /// <summary>
        /// The target may be null here, hence the null-conditional call; disposing the executor
        /// ends its use of the target.
        /// </summary>
        public void Dispose()
        {
            executionTarget?.Dispose();
        }
    }
}
