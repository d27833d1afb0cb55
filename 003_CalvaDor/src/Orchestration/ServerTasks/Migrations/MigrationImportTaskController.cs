/*
 * Runs a space-import migration as a server task. It checks the arguments, enters maintenance mode
 * if required, and finds the package in the built-in repository of the feed space. If the package
 * is encrypted it is decrypted with the password. The zip is then unpacked into a script
 * workspace, and the importer command, built in the package's own space, is run locally. On
 * success the package can be deleted and the success callback is called; on failure the failure
 * callback is called. The workspace is always deleted, and maintenance mode is restored whenever
 * entering it returned a value.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Http;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Migrations.Util;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Octopus.Versioning;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Readers.Zip;
using IMigratorCommandFactory = CalvaDor.Orchestration.ServerTasks.Migrations.IMigratorCommandFactory;
using static Octopus.Core.Resources.BuiltInTasks;

#pragma warning disable CS0618 // Default process timeout is obsoleted for external use

namespace CalvaDor.Orchestration.ServerTasks.Migrations;

[TaskController(nameof(MigrationImport), typeof(MigrationImportTaskArguments))]
public class MigrationImportTaskController(
    MigrationImportTaskArguments arguments,
    IScriptWorkspaceFactory workspaceFactory,
    ILocalScriptRunner scriptRunner,
    ITaskContext taskContext,
    IMaintenanceModeHelper maintenanceModeHelper,
    ISpaceContextSwitcher spaceContextSwitcher,
    IOctopusHttpClientFactory httpClientFactory,
    ITaskLog taskLog) : ITaskController
{
    /// <summary>
    /// One client per controller instance, used only for the success and failure callback requests.
    /// </summary>
    readonly HttpClient httpClient = httpClientFactory.CreateClient();

    public async Task Execute(CancellationToken cancellationToken)
    {
        // The await doesn't do anything here, but it's values converting the function to an async method
        await Task.CompletedTask;

        var migration = arguments.MigrationImportProperties;

        // All argument checks run before maintenance mode is entered, so bad input fails the task
        // without touching server state.
        if (string.IsNullOrWhiteSpace(migration.PackageId))
        {
            throw new ArgumentException("Missing expected 'PackageId' argument.");
        }

        if (string.IsNullOrWhiteSpace(migration.PackageVersion))
        {
            throw new ArgumentException("Missing expected 'PackageVersion' argument.");
        }

        // Only the caller's version is checked here; the encrypted-package label is appended later
        // and the result is parsed again.
        var parsedVersion = VersionFactory.TryCreateSemanticVersion(migration.PackageVersion);
        if (parsedVersion == null)
        {
            throw new ArgumentException("Invalid 'PackageVersion' version.");
        }

        if (string.IsNullOrWhiteSpace(migration.Password.Value))
        {
            throw new ArgumentException("Missing expected 'Password' argument.");
        }

        taskLog.Info($"Running a space-import migration for the {migration.PackageId}.{migration.PackageVersion} package.");
        taskLog.WithSensitiveValue(migration.Password.Value);

        // Stays null if entering maintenance mode throws, so the finally block then skips the exit
        // call; once a value is returned, the exit call runs even if the import throws.
        bool? preExportMaintenanceMode = null!;
        try
        {
            preExportMaintenanceMode = await maintenanceModeHelper.EnterMaintenanceModeIfRequired(cancellationToken);
            await RunImportMigration(cancellationToken);
        }
        finally
        {
            if (preExportMaintenanceMode != null)
            {
                await maintenanceModeHelper.ExitMaintenanceModeIfRequired(cancellationToken, preExportMaintenanceMode);
            }
        }
        
    }

    async Task RunImportMigration(CancellationToken cancellationToken)
    {
        var migration = arguments.MigrationImportProperties;
        // A blank PackageFeedSpaceId falls back to the default space definition, and the check
        // below throws when that definition resolves no specific space id.
        var packageFeedSpacePartitionsDefinition = string.IsNullOrWhiteSpace(migration.PackageFeedSpaceId)
                                                       ? SpacePartitionsDefinition.DefaultSpace()
                                                       : SpacePartitionsDefinition.SpecificSpace(migration.PackageFeedSpaceId.ToSpaceId());
        if (!packageFeedSpacePartitionsDefinition.SpecificSpaceIds.Any())
        {
            throw new ArgumentException("Missing expected 'PackageFeedSpaceId' argument.");
        }

        // The package repository is resolved inside the feed space's context, so package lookup,
        // download and removal all happen against that space.
        await spaceContextSwitcher.PerformInSpaceContext(packageFeedSpacePartitionsDefinition,
                                                         async (IBuiltInPackageRepository builtInPackageRepository, CancellationToken ct) =>
                                                         {
                                                             await RunImportMigrationUsingPackageRepository(builtInPackageRepository, migration, ct);
                                                         }, cancellationToken);
    }

    async Task RunImportMigrationUsingPackageRepository(IBuiltInPackageRepository builtInPackageRepository, MigrationImportProperties migration, CancellationToken cancellationToken)
    {
        // This changes PackageVersion on the shared arguments object, so the version parsed below
        // and the version in later log messages both carry the label.
        if (migration.IsEncryptedPackage)
        {
            migration.PackageVersion += MigrationHelper.EncryptedPackageMetaLabel;
        }

        var packageVersion = VersionFactory.CreateSemanticVersion(migration.PackageVersion);
        var indexedPackage = await builtInPackageRepository.GetIndexedPackageAsync(migration.PackageId, packageVersion, cancellationToken);
        // A missing package logs an error, calls the failure callback and returns normally, so no
        // workspace is created and the task does not fail by exception.
        if (indexedPackage == null)
        {
            taskLog.Error($"Failed to find the package '{migration.PackageId}.{migration.PackageVersion}'.");
            // A missing package is logged as an error and the failure callback is made.
            MigrationHelper.MakeRequestCallbackIfAvailable(httpClient, migration.FailureCallbackUri);
            return;
        }

        // The workspace is keyed by a ticket built from the current task id, and the finally block
        // below deletes it.
        var scriptTicket = ScriptTicketFactory.Create(taskContext.TaskId);
        var workspace = CreateWorkspace(scriptTicket);

        try
        {
            taskLog.Verbose("Getting package.");
            var migrationDirectory = workspace.ResolvePathToDirectory("import");

            // The package stream is disposed once extraction ends, before the import command runs.
            using (var packageStream = await GetPackageStream(packageVersion, builtInPackageRepository, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                taskLog.Verbose("Unzipping the package.");
                await using (var reader = await ZipReader.OpenAsyncReader(packageStream, cancellationToken: cancellationToken))
                {
                    while (await reader.MoveToNextEntryAsync(cancellationToken))
                    {
                        // Directory entries are skipped; ExtractFullPath rebuilds each file's
                        // folder path under the import directory, and Overwrite replaces files
                        // already there.
                        if (!reader.Entry.IsDirectory)
                        {
                            await reader.WriteEntryToDirectoryAsync(
                                                                    migrationDirectory,
                                                                    new ExtractionOptions { ExtractFullPath = true, Overwrite = true },
                                                                    cancellationToken
                                                                   );
                        }
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            taskLog.Verbose("Running import command.");

            // The command is built inside the space context of the space that holds the indexed
            // package, passing the extracted directory, password, dry-run flag and overwrite flag.
            var command = await spaceContextSwitcher.PerformInSpaceContext(SpacePartitionsDefinition.SpecificSpace(indexedPackage.SpaceId),
                                                                           (IMigratorCommandFactory migratorCommandFactory, CancellationToken _)
                                                                               => Task.FromResult(migratorCommandFactory.Import(
                                                                                                                                migrationDirectory,
                                                                                                                                migration.Password.Value,
                                                                                                                                migration.IsDryRun,
                                                                                                                                migration.OverwriteExisting
                                                                                                                               )),
                                                                           cancellationToken);

            // The handler returns false for every script output action it receives.
            var scriptOutputHandler = new ScriptOutputActionHandler((ScriptOutputAction message) => false);
            var scriptOutput = await scriptRunner.Run(command, taskLog, scriptOutputHandler, cancellationToken, securityContext: LocalScriptRunner.SecurityContext.CalvaDor);

            // A failed script run throws here, which sends control to the catch block, so the
            // failure callback is called and the package is kept.
            SuccessArbitrator.ThrowIfNotSuccessful(scriptOutput);

            // The package is removed only after a successful import, and an event is recorded in
            // the package's space that names the package id and version.
            if (migration.DeletePackageOnCompletion)
            {
                taskLog.Verbose("Removing the imported package.");
                await builtInPackageRepository.RemovePackage(indexedPackage,
                                                             p => Event.Build(EventCategory.General, indexedPackage.SpaceId)
                                                                       .Append("Package ")
                                                                       .Append(p.PackageId)
                                                                       .Append(" version ")
                                                                       .Append(p.Version.ToString())
                                                                       .Append(" was deleted from the built-in repository due to the space-import migration delete package on completion settings was set to true"),
                                                             cancellationToken);
            }

            taskLog.Info("Successfully imported the package.");

            // This call sits inside the try block, so if it throws, the catch block also calls the
            // failure callback and rethrows.
            MigrationHelper.MakeRequestCallbackIfAvailable(httpClient, migration.SuccessCallbackUri);
        }
        catch (Exception ex)
        {
            // Logs the error and calls the failure callback, then rethrows so the task still ends
            // as failed.
            taskLog.Error(ex, "Failed to perform the import migration.");
            MigrationHelper.MakeRequestCallbackIfAvailable(httpClient, migration.FailureCallbackUri);
            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the extracted files and the
            // decrypted package contents do not stay on disk.
            workspace.Delete();
        }
    }

    /// <summary>
    /// Both branches read the same raw package. For an encrypted package, a key is derived from the
    /// password and the raw stream is wrapped so that reads return plaintext. The caller disposes
    /// whichever stream is returned.
    /// </summary>
    async Task<Stream> GetPackageStream(IVersion packageVersion, IBuiltInPackageRepository builtInPackageRepository, CancellationToken cancellationToken)
    {
        var migration = arguments.MigrationImportProperties;
        if (!migration.IsEncryptedPackage)
        {
            return await builtInPackageRepository.GetPackageRaw(migration.PackageId, packageVersion, cancellationToken);
        }

        taskLog.Verbose("Decrypting secure package.");

        var packageStream = await builtInPackageRepository.GetPackageRaw(migration.PackageId, packageVersion, cancellationToken);
        var key = AesEncryption.GetEncryptionKey(migration.Password.Value);
        return MasterKeyEncryption.ReadAsPlaintext(key, packageStream);
    }

    /// <summary>
    /// Virtual, so a subclass can supply a different workspace for the ticket instead of the one
    /// from the factory.
    /// </summary>
    protected virtual IScriptWorkspace CreateWorkspace(ScriptTicket scriptTicket)
    {
        return workspaceFactory.GetWorkspace(scriptTicket);
    }
}
