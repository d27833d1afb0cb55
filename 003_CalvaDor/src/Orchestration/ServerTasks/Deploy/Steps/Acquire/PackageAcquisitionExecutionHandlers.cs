/*
 * Runs package operations on one target machine by turning each request into an ad hoc Calamari
 * command and sending it through the action dispatcher. Registering, finding, downloading and
 * applying a delta all go through Invoke, which passes the same machine and the same variable
 * collection. Variables added through WithVariables are therefore sent with every later command on
 * this instance. Results come back wrapped in typed result objects, while Upload skips the command
 * builder and hands a data stream straight to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Authentication;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Versioning;
using Serilog;
using Serilog.Events;
using ILogger = Serilog.ILogger;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class PackageAcquisitionExecutionHandlers : IPackageAcquisitionService
{
    public PackageAcquisitionExecutionHandlers(ExecutionsMachine machine,
        IAdHocActionDispatcher adHocActionDispatcher,
        IOidcTokenGenerator oidcTokenGenerator,
        IFeedOidcContextProvider feedOidcContextProvider)
    {
        this.machine = machine;
        this.adHocActionDispatcher = adHocActionDispatcher;
        this.oidcTokenGenerator = oidcTokenGenerator;
        this.feedOidcContextProvider = feedOidcContextProvider;
        logger = Log.Logger.ForContext<PackageAcquisitionExecutionHandlers>();
        // Starts empty; only WithVariables adds to it, and nothing in this class removes entries.
        variables = new VariableCollection();
    }

    public async Task RegisterPackageUse(string packageId,
        IVersion version,
        string packagePath,
        ServerTaskId serverTaskId,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var taskId = serverTaskId.Value;
        // The command runs with no execution isolation but carries the package retention runner's
        // isolation name.
        await Invoke(new ActionHandlerCommandBuilder(context => context
                .CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.RegisterPackageUse)
                .WithArgument("packageId", packageId)
                .WithArgument("packageVersion", version.ToString())
                .WithArgument("packageVersionFormat", version.Format.ToString())
                .WithArgument("packagePath", packagePath)
                .WithArgument("taskId", taskId)
                .WithIsolation(CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.ExecutionIsolation.None)
                .WithIsolationName(PackageRetention.PackageRetentionRunner.PackageRetentionIsolationName)),
            taskLog,
            cancellationToken);
    }

    public async Task<FindPackageActionResult> FindPackage(string packageId,
        IVersion version,
        string? packageHash,
        PackageSearchOptions packageSearchOptions,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var result = await Invoke(new ActionHandlerCommandBuilder(context => context
                .CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.FindPackage)
                .WithArgument("packageId", packageId)
                .WithArgument("packageVersion", version.ToString())
                .WithArgument("packageVersionFormat", version.Format.ToString())
                .WithArgument("packageHash", packageHash)
                .WithArgument("exactMatch", (packageSearchOptions == PackageSearchOptions.ExactMatch).ToString())
                .WithIsolation(CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.ExecutionIsolation.None)),
            taskLog,
            cancellationToken);
        return new FindPackageActionResult(result);
    }

    public async Task<DownloadedPackageActionResult> DownloadPackage(string packageId,
        IVersion version,
        IFeed feed,
        ITaskLog taskLog,
        CancellationToken cancellationToken,
        PackageCachePolicy packageCachePolicy = default)
    {
        // The timed operation logs at Information level and is disposed when the method returns or
        // throws.
        using var op = logger.BeginTimedOperation("Downloading {Package} v{Version} from {FeedType}", packageId, version, feed.FeedType).WithLogEventLevel(LogEventLevel.Information);

        IActionHandlerResult result;
        try
        {
            result = await Invoke(new ActionHandlerCommandBuilder(context => context.DownloadPackageViaCalamariCommand(taskLog, packageId, version, feed, oidcTokenGenerator, feedOidcContextProvider, packageCachePolicy)), taskLog, cancellationToken);
        }
        catch (Exception ex)
        {
            // A dispatch exception abandons the timing with the exception attached and is then
            // rethrown, so the caller still sees the original error.
            op.Abandon(LogEventLevel.Information, ex);
            throw;
        }

        // A command that ran but failed is logged as abandoned rather than completed, yet it is
        // still returned as a result instead of being thrown.
        if (result.WasSuccessful)
            op.Complete();
        else
            op.Abandon(LogEventLevel.Information);

        return new DownloadedPackageActionResult(result);
    }

    public async Task<PackageDeltaActionResult> ApplyDelta(StoredPackage nearestLocalPackage,
        Stream packageDeltaFile,
        string fullPathOnRemoteMachine,
        string deltaFileName,
        string newFileName,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var result = await Invoke(new ActionHandlerCommandBuilder(context => context
                .CalamariCommand(CalamariFlavours.CalamariStandard, KnownCalamariCommands.ApplyDelta)
                .WithArgument("basisFileName", fullPathOnRemoteMachine)
                .WithArgument("fileHash", nearestLocalPackage.Hash)
                .WithArgument("deltaFileName", deltaFileName)
                .WithArgument("newFileName", newFileName)
                .WithArgument("progress")
                .WithDataStream_DangerousInResilientPipeline(packageDeltaFile, deltaFileName)
                .WithIsolation(CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.ExecutionIsolation.None)),
            taskLog,
            cancellationToken);

        return new PackageDeltaActionResult(result);
    }

    public void WithVariables(IEnumerable<VariableDeclaration> variablesForAddition)
    {
        // Calls add to the existing collection, so two calls send both sets of variables with
        // every later command.
        variables.AddRange(variablesForAddition);
    }

    Task<IActionHandlerResult> Invoke(ActionHandlerCommandBuilder actionHandlerCommandBuilder,
        ITaskLog taskLog,
        CancellationToken cancellationToken) =>
        adHocActionDispatcher.Dispatch(machine,
            actionHandlerCommandBuilder,
            taskLog,
            cancellationToken,
            variables,
            null);

    public async Task<UploadResult> Upload(string fileName,
        DataStream data,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
        => await adHocActionDispatcher.Upload(machine, fileName, data, taskLog, cancellationToken);

    readonly ExecutionsMachine machine;
    readonly IAdHocActionDispatcher adHocActionDispatcher;
    readonly ILogger logger;
    readonly VariableCollection variables;
    readonly IOidcTokenGenerator oidcTokenGenerator;
    readonly IFeedOidcContextProvider feedOidcContextProvider;
}
