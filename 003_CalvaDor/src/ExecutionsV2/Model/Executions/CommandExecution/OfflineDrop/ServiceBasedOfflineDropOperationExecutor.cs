/*
 * Performs the file-system side of an offline drop: extracting a bundled tool package, writing
 * script and command files, building a launch script and adding journal entries. Each public
 * method wraps its work in Result<OfflineDropOperation>.CreateAsync and returns Completed on
 * success. The package and launch-script methods take a cluster-wide mutex named by the caller, so
 * processes sharing a drop location take turns. Repeated calls skip finished work: a Success.txt
 * marker, an identifier check in the script and an Id check in the journal each guard against
 * doing the same thing twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Threading;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;

public class ServiceBasedOfflineDropOperationExecutor : IOfflineDropOperationExecutor
{
    private readonly IOctopusFileSystem fileSystem;
    private readonly IBundledPackageStore bundledPackageStore;
    private readonly IThrottledClusterWideMutex throttledClusterWideMutex;
    private readonly IGenericPackageExtractor genericPackageExtractor;

    public ServiceBasedOfflineDropOperationExecutor(
        IOctopusFileSystem fileSystem,
        IBundledPackageStore bundledPackageStore,
        IThrottledClusterWideMutex throttledClusterWideMutex,
        IGenericPackageExtractor genericPackageExtractor)
    {
        this.fileSystem = fileSystem;
        this.bundledPackageStore = bundledPackageStore;
        this.throttledClusterWideMutex = throttledClusterWideMutex;
        this.genericPackageExtractor = genericPackageExtractor;
    }

    public async Task<Result<OfflineDropOperation>> EnsureToolPackageHasBeenDropped(
        IDeploymentPackageVersion packageVersion,
        string executionDirectory,
        ITaskLog taskLog,
        string mutexName,
        CancellationToken cancellationToken)
    {
        return await Result<OfflineDropOperation>.CreateAsync(async token =>
        {
            // The package goes into a folder named after its PackageId inside the execution
            // directory.
            var packagePath = Path.Combine(executionDirectory, packageVersion.PackageId);
            using (await throttledClusterWideMutex.AcquireAsync(mutexName, $"{packageVersion.PackageId} is already being copied into the same drop location by another process: {packagePath}", token, taskLog))
            {
                var successFile = Path.Combine(packagePath, "Success.txt");
                // Success.txt is written only after extraction finishes, so its presence means an
                // earlier drop completed and all the work is skipped.
                if (fileSystem.FileExists(successFile))
                {
                    return OfflineDropOperation.Completed();
                }

                // Leftovers from an unfinished earlier attempt are purged before extracting. This
                // purge uses TryThreeTimes rather than the IgnoreFailure variant used elsewhere in
                // this class.
                fileSystem.EnsureDirectoryExists(packagePath);
                await fileSystem.PurgeDirectory(packagePath, token, DeletionOptions.TryThreeTimes);

                var bundleStream = bundledPackageStore.OpenPackageStream(packageVersion, taskLog, CompressionType.None);

#nullable enable
                await using (bundleStream)
                {
                    // The bundle is opened with CompressionType.None and always extracted with the
                    // .nupkg extractor.
                    var packageInstaller = genericPackageExtractor.GetExtractor(".nupkg");
                    await packageInstaller.Install(bundleStream, packagePath, taskLog, true, token);
                }
#nullable restore

                // Writes the empty marker that the check above looks for; it comes last so an
                // interrupted extraction leaves no marker.
                await fileSystem.OverwriteFileAsync(successFile, "", token);
            }

            return OfflineDropOperation.Completed();
        }, cancellationToken);
    }

    public async Task<Result<OfflineDropOperation>> WriteScriptFile(ScriptFile file, string filename, CancellationToken cancellationToken)
    {
        return await Result<OfflineDropOperation>.CreateAsync(async token =>
        {
            // The whole script is buffered in memory before anything is written, then written as
            // bytes in one call.
            using var ms = new MemoryStream();
            await file.Contents.Receiver().ReadAsync(async (stream, ct) =>
            {
                await stream.CopyToAsync(ms, ct);
            }, token);

            var scriptContents = ms.ToArray();

            // A path whose directory part GetDirectoryName reports as null, such as a root path,
            // raises InvalidExecutionStateException.
            var directory = Path.GetDirectoryName(filename) ?? throw new InvalidExecutionStateException("File path expected.");
            fileSystem.EnsureDirectoryExists(directory);
            fileSystem.WriteAllBytes(filename, scriptContents);

            return OfflineDropOperation.Completed();
        }, cancellationToken);
    }

    public async Task<Result<OfflineDropOperation>> WriteCommandFiles(
        string executeCalamariId,
        string actionName,
        ITaskLog taskLog,
        string executionPowershellFilePath,
        string executionPowershellFileBaseContents,
        string executionDirectory,
        string machineProjectId,
        string resourceDirectory,
        List<OfflineDropCommandFile> commandFiles,
        string executionPowershellStatement,
        string mutexName,
        CancellationToken cancellationToken)
    {
        return await Result<OfflineDropOperation>.CreateAsync(async token =>
        {
            using (await throttledClusterWideMutex.AcquireAsync(mutexName, $"Another process is already building the offline drop launch scripts: {executionPowershellFilePath}", token, taskLog))
            {
                // The launch script's existence marks the drop as prepared. Only a call that finds
                // it missing clears old files and writes the command files and the base script.
                if (!fileSystem.FileExists(executionPowershellFilePath))
                {
                    fileSystem.EnsureDirectoryExists(executionDirectory);

                    // Deletes earlier execution files whose names start with machineProjectId; for
                    // example, machineProjectId "abc" matches "abc*.*".
                    foreach (var filePath in fileSystem.EnumerateFiles(executionDirectory, machineProjectId + "*.*"))
                    {
                        taskLog.VerboseFormat("Removing previous offline execution file '{0}'", filePath);
                        await fileSystem.DeleteFileAsync(filePath, token, DeletionOptions.TryThreeTimesIgnoreFailure);
                    }

                    fileSystem.EnsureDirectoryExists(resourceDirectory);
                    await fileSystem.PurgeDirectory(resourceDirectory, token, DeletionOptions.TryThreeTimesIgnoreFailure);

                    foreach (var file in commandFiles)
                    {
                        await fileSystem.OverwriteFileAsync(file.Path, file.Contents, token);
                    }

                    await WriteExecutionPowershellFile(executionPowershellFilePath, executionPowershellFileBaseContents, token);
                }

                // Runs on every call, including the one that just created the file, so each
                // command gets its statement.
                await AppendPowershellStatement(executeCalamariId, actionName, executionPowershellFilePath, executionPowershellStatement, token);
            }

            return OfflineDropOperation.Completed();
        }, cancellationToken);
    }

    private async Task AppendPowershellStatement(
        string executeCalamariId,
        string actionName,
        string executionPowershellFilePath,
        string executionPowershellStatement,
        CancellationToken token)
    {
        var executionPowershellFileContents = fileSystem.ReadAllText(executionPowershellFilePath);

        // The substring check on executeCalamariId keeps repeated calls from adding the same
        // command twice. For example, actionName "Deploy" with id "x1" appends "\r\n# Deploy
        // command (Unique command identifier: x1)\r\n" followed by the statement.
        if (!executionPowershellFileContents.Contains(executeCalamariId))
        {
            var uniqueName = $"{actionName} command (Unique command identifier: {executeCalamariId})";
            executionPowershellFileContents += $"\r\n# {uniqueName}\r\n{executionPowershellStatement}";

            await WriteExecutionPowershellFile(executionPowershellFilePath, executionPowershellFileContents, token);
        }
    }

    private async Task WriteExecutionPowershellFile(string path, string contents, CancellationToken token)
    {
        // The contents are first written in full to a sibling file ending in ~, then
        // OverwriteAndDelete puts that file in place of the target instead of the script being
        // written in place.
        var tempExecutionPowershellFile = path + "~";
        await fileSystem.OverwriteFileAsync(tempExecutionPowershellFile, contents, token);
        fileSystem.OverwriteAndDelete(path, tempExecutionPowershellFile);
    }

    public async Task<Result<OfflineDropOperation>> WriteJournalEntry(
        JournalEntry journalEntry,
        ITaskLog taskLog,
        string projectExecutionsDirectory,
        CancellationToken cancellationToken)
    {
        return await Result<OfflineDropOperation>.CreateAsync(async token =>
        {
            // The body has no awaited work; this line only gives the lambda an await so it fits
            // CreateAsync.
            await Task.CompletedTask;
            var journal = new DeploymentJournal(fileSystem, throttledClusterWideMutex, projectExecutionsDirectory);
            var allEntries = journal.GetAllJournalEntries(taskLog, token);

            // The entry is added only when no existing entry shares its Id, so retrying with the
            // same entry leaves a single copy.
            if (allEntries.All(e => e.Id != journalEntry.Id))
            {
                journal.AddJournalEntry(journalEntry, taskLog, token);
            }

            return OfflineDropOperation.Completed();
        }, cancellationToken);
    }
}
