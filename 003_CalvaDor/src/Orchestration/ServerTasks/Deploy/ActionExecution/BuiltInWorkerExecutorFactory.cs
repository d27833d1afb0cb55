/*
 * Builds the executor for actions that run on the built-in worker. Create first checks that a
 * cache directory is configured and that the stored features configuration has not switched the
 * built-in worker off. It then wires together a local-script execution target and a single local
 * tool-extraction strategy that a PowerShell and a Bash bootstrapper script generator share. It
 * also adds a command builder with no script isolation and hands everything to the injected
 * ImmediateExecutor factory. The server task id from the task context goes to the target, the
 * extraction strategy and the command builder, so all three work for the same task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Features;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using Octopus.Core.Configuration;
using Octopus.Core.Tasks;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;

class BuiltInWorkerExecutorFactory : IBuiltInWorkerExecutorFactory
{
    public const string TargetName = "CalvaDor";

    readonly ILocalScriptRunner localScriptRunner;
    readonly IGenericPackageExtractor genericPackageExtractor;
    readonly IHomeConfiguration homeConfiguration;
    readonly IOctopusPaths octopusPaths;
    readonly ImmediateExecutor.Factory immediateExecutorFactory;
    readonly Lazy<ISpecificSpacePartition> spacePartition;
    readonly ICustomDirectoryBundledPackage customDirectoryBundledPackage;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ScriptOutputFilter.Factory scriptOutputFactory;
    readonly ITaskContext taskContext;
    readonly ILogger logger;
    readonly OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle;

    public BuiltInWorkerExecutorFactory(
        ILocalScriptRunner localScriptRunner,
        IGenericPackageExtractor genericPackageExtractor,
        IHomeConfiguration homeConfiguration,
        IOctopusPaths octopusPaths,
        ImmediateExecutor.Factory immediateExecutorFactory,
        Lazy<ISpecificSpacePartition> spacePartition,
        ICustomDirectoryBundledPackage customDirectoryBundledPackage,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ScriptOutputFilter.Factory scriptOutputFactory,
        ITaskContext taskContext,
        ILogger logger,
        OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle)
    {
        this.localScriptRunner = localScriptRunner;
        this.genericPackageExtractor = genericPackageExtractor;
        this.homeConfiguration = homeConfiguration;
        this.octopusPaths = octopusPaths;
        this.immediateExecutorFactory = immediateExecutorFactory;
        this.spacePartition = spacePartition;
        this.customDirectoryBundledPackage = customDirectoryBundledPackage;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.scriptOutputFactory = scriptOutputFactory;
        this.taskContext = taskContext;
        this.logger = logger;
        this.octoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
    }

    public async Task<IExecutor> Create(CancellationToken cancellationToken)
    {
        // This check runs before anything else, including the database read below. Past this point
        // CacheDirectory is non-null when it is passed twice to the PowerShell generator.
        if (homeConfiguration.CacheDirectory is null)
        {
            throw new ArgumentException("The Octopus home directory is not configured.", nameof(homeConfiguration));
        }

        // The features configuration is read inside its own unit of work, and the lambda returns
        // nothing, so its only effect is the throw below. A missing configuration document lets
        // the action proceed; only a stored document with IsBuiltInWorkerEnabled set to false
        // stops it.
        await unitOfWorkExecutor.Execute<IDocumentStore<FeaturesConfiguration, string>>(
            async (featuresConfigurationDocumentStore, ct) =>
            {
                var configuration = await featuresConfigurationDocumentStore.GetAsync(FeaturesConfiguration.SingletonId, ct);
                if (configuration is not null && !configuration.IsBuiltInWorkerEnabled)
                    // this is not ideal, but we don't want to log a lot here either because they probably have declined the advised
                    // permission settings, making this a bit of noisy logging otherwise
                    throw new ControlledFailureException("This action was planned to run on the built-in worker, however the built-in worker has been disabled by a system administrator. If the administrator has turned this off because they don't want to allow steps to run on the Calvador, you can configure this action to run somewhere else. Learn about [how Octopus chooses where to execute your steps and workers](https://docs.example/administration/workers).");
            },
            cancellationToken, nameof(Create));

        // The target runs scripts through the local script runner, the same runner the extraction
        // strategy below receives.
        var target = new BuiltInWorkerExecutionTarget(taskContext.TaskId.ToServerTaskId(), localScriptRunner);
        var bashPaths = new BuiltInWorkerBashPaths(homeConfiguration);
        var toolExtractionStrategy = new ExtractLocallyToolExtractionStrategy(genericPackageExtractor,
            homeConfiguration,
            customDirectoryBundledPackage,
            localScriptRunner, taskContext.TaskId.ToServerTaskId());

        // A single-element array holding the server's packages directory. The PowerShell generator
        // takes it as its last argument and the Bash generator as additionalContainerPathsToMap,
        // so both are given the same directory.
        var toolPinnedToolOnTheServerDir = new[] { octopusPaths.PackagesDirectory };
        var powershellScriptGenerator = new PowerShellBootstrapperScriptGenerator(
            homeConfiguration.CacheDirectory,
            homeConfiguration.CacheDirectory,
            toolExtractionStrategy,
            octoDiffToolingFeatureToggle,
            toolPinnedToolOnTheServerDir);

        // Bash paths come from the home configuration, and toolsPlatform is passed as null, so no
        // platform is fixed here.
        var bashScriptGenerator = new BashBootstrapperScriptGenerator(
            bashPaths,
            toolsPlatform: null,
            toolExtractionStrategy: toolExtractionStrategy,
            additionalContainerPathsToMap: toolPinnedToolOnTheServerDir);

        // Both generators are passed together in this order, and the list is built fresh on each
        // Create call.
        var bootstrapperScriptGenerators = new List<IBootstrapperScriptGenerator>
        {
            powershellScriptGenerator,
            bashScriptGenerator
        };

        // spacePartition is a Lazy, so its Value is read here at Create time rather than in the
        // constructor. The command builder factory is given ScriptIsolationLevel.NoIsolation, so
        // scripts from this executor request no isolation.
        return immediateExecutorFactory("BuiltInWorker",
            TargetName,
            spacePartition.Value.SpaceId,
            target,
            bootstrapperScriptGenerators,
            new ExecuteShellScriptCommandBuilderFactory(taskContext.TaskId.ToServerTaskId(), ScriptIsolationLevel.NoIsolation));
    }
}
