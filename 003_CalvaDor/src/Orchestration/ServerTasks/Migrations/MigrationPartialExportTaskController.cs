/*
 * Runs a partial-space export migration as a server task and publishes the result as a package.
 * Execute validates the arguments, masks secrets in the task log and wraps the work in maintenance
 * mode. RunExportMigration then runs the migrator command into a workspace "export" folder, zips
 * that folder, optionally encrypts the zip, and pushes it either to a remote feed over HTTP or
 * into the local built-in feed. Success or failure callbacks fire at the end, and the workspace is
 * always deleted afterwards, so every step that reads the package files must finish inside that
 * try block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model.Events;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Http;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.Resources;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Tasks;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Migrations.Util;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Extensions.Files;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Compressors.Deflate;
using IServerTaskLog = CalvaDor.Extensibility.HostServices.Diagnostics.ITaskLog;

namespace CalvaDor.Orchestration.ServerTasks.Migrations;

[TaskController(ServerTaskType.MigrationPartialExport, typeof(MigrationPartialExportTaskArguments))]
public class MigrationPartialExportTaskController : ITaskController
{
    /// <summary>
    /// Task arguments supplied per run; every step reads MigrationPartialExportProperties from here
    /// rather than receiving it as a parameter.
    /// </summary>
    readonly MigrationPartialExportTaskArguments arguments;
    readonly IScriptWorkspaceFactory workspaceFactory;
    readonly IMigratorCommandFactory migratorCommandFactory;
    readonly ILocalScriptRunner scriptRunner;
    readonly IPackageExtractor packageExtractor;
    readonly ITaskContext taskContext;
    readonly IMaintenanceModeHelper maintenanceModeHelper;
    readonly ISpaceContextSwitcher spaceContextSwitcher;
    readonly JsonSerialization jsonSerialization;
    /// <summary>
    /// One client, created in the constructor, serves both the remote feed push and the success and
    /// failure callbacks.
    /// </summary>
    readonly HttpClient httpClient;
    readonly IServerTaskLog taskLog;
    readonly Octopus.Time.IClock clock;

    public MigrationPartialExportTaskController(
        MigrationPartialExportTaskArguments arguments,
        IScriptWorkspaceFactory workspaceFactory,
        IMigratorCommandFactory migratorCommandFactory,
        ILocalScriptRunner scriptRunner,
        IPackageExtractor packageExtractor,
        ITaskContext taskContext,
        IMaintenanceModeHelper maintenanceModeHelper,
        ISpaceContextSwitcher spaceContextSwitcher,
        IOctopusHttpClientFactory httpClientFactory,
        JsonSerialization jsonSerialization,
        IServerTaskLog taskLog,
        Octopus.Time.IClock clock
    )
    {
        this.arguments = arguments;
        this.workspaceFactory = workspaceFactory;
        this.migratorCommandFactory = migratorCommandFactory;
        this.scriptRunner = scriptRunner;
        this.packageExtractor = packageExtractor;
        this.taskContext = taskContext;
        this.maintenanceModeHelper = maintenanceModeHelper;
        this.spaceContextSwitcher = spaceContextSwitcher;
        this.jsonSerialization = jsonSerialization;
        this.taskLog = taskLog;
        this.clock = clock;
        httpClient = httpClientFactory.CreateClient();
    }

    public async Task Execute(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var migration = arguments.MigrationPartialExportProperties;
        // Only the password and a non-empty project list are checked here; every other option is
        // passed through unchecked.
        if (string.IsNullOrWhiteSpace(migration.Password.Value))
            throw new ArgumentException("Missing expected 'Password' argument.");

        if (!migration.Projects.Any())
            throw new ArgumentException("Missing expected 'Projects' argument.");

        taskLog.Info($"Running a space-partial-export migration for these projects: {string.Join(", ", migration.Projects)}.");
        // Both secrets are registered with the task log before the migrator runs, because the
        // export command carries the password on its command line and logs through this same
        // taskLog.
        taskLog.WithSensitiveValue(migration.Password.Value);
        if (migration.DestinationApiKey != null)
            taskLog.WithSensitiveValue(migration.DestinationApiKey.Value);

        // Null means maintenance mode was never entered, for example because
        // EnterMaintenanceModeIfRequired threw, and then the finally block skips the exit call.
        bool? preExportMaintenanceMode = null;
        try
        {
            preExportMaintenanceMode = await maintenanceModeHelper.EnterMaintenanceModeIfRequired(cancellationToken);
            await RunExportMigration(cancellationToken);
        }
        finally
        {
            if (preExportMaintenanceMode != null)
                await maintenanceModeHelper.ExitMaintenanceModeIfRequired(cancellationToken, preExportMaintenanceMode);
        }
    }

    async Task RunExportMigration(CancellationToken cancellationToken)
    {
        var migration = arguments.MigrationPartialExportProperties;
        // The ticket is derived from the task id and selects this run's workspace, whose working
        // directory holds both the export folder and the package files.
        var scriptTicket = ScriptTicketFactory.Create(taskContext.TaskId);
        var workspace = CreateWorkspace(scriptTicket);
        try
        {
            taskLog.Verbose("Running export command.");

            var exportCommand = migratorCommandFactory.PartialExport(
                MigrationDirectory(workspace),
                migration.Password.Value,
                migration.Projects,
                migration.IgnoreCertificates,
                migration.IgnoreMachines,
                migration.IgnoreDeployments,
                migration.IgnoreTenants,
                migration.IncludeTaskLogs);

            var scriptTask = await scriptRunner.Run(exportCommand,
                taskLog,
                (_) => false,
                cancellationToken,
                LocalScriptRunner.SecurityContext.CalvaDor);

            // A failed migrator run throws here, before any zipping, and ends up in the catch
            // below, which triggers the failure callback.
            SuccessArbitrator.ThrowIfNotSuccessful(scriptTask);

            cancellationToken.ThrowIfCancellationRequested();

            taskLog.Verbose("Zipping the export folder.");
            var zippedPackage = ZipPackageIn(workspace);

            // With default arguments the path is the workspace's
            // "Octopus.Space.Migration.1.0.0-xxxxxxxx.zip", where the x's are eight random
            // characters.
            var packagePath = zippedPackage.PackagePathUsing(workspace);

            if (migration.EncryptPackage)
            {
                cancellationToken.ThrowIfCancellationRequested();

                taskLog.Verbose("Encrypting the zip file.");
                // After encryption, packagePath points at the encrypted file, so only that file is
                // pushed; the plain zip stays in the workspace until the workspace is deleted.
                packagePath = await EncryptZippedPackageIn(workspace,
                    zippedPackage,
                    cancellationToken);
            }

            taskLog.Verbose($"Created package {packagePath}");

            cancellationToken.ThrowIfCancellationRequested();

            var createdPackage = await PushToFeed(migration, packagePath, cancellationToken);

            taskLog.Info($"Successfully packaged '{createdPackage.PackageId}.{createdPackage.PackageVersion}'.");
            // The callback receives the id and version that the feed reported, which may differ
            // from the names used for the local zip.
            MigrationHelper.MakeRequestCallbackIfAvailable(httpClient, migration.SuccessCallbackUri, createdPackage.PackageId, createdPackage.PackageVersion);
        }
        catch (Exception e)
        {
            taskLog.Error(e, "Failed to perform the space-partial-export migration.");
            MigrationHelper.MakeRequestCallbackIfAvailable(httpClient, migration.FailureCallbackUri);
            // The exception is rethrown after the failure callback, so the task still fails.
            throw;
        }
        finally
        {
            // Deletion runs on success, failure and cancellation alike, and removes the export
            // folder together with every zip created in it.
            workspace.Delete();
        }
    }

    async Task<string> EncryptZippedPackageIn(IScriptWorkspace workspace, ZippedMigrationPackageInfo zippedPackage, CancellationToken cancellationToken)
    {
        // The encrypted file takes the plain zip's name, with
        // MigrationHelper.EncryptedPackageMetaLabel inserted just before ".zip".
        var securePackageFile = workspace.ResolvePath($"{zippedPackage.PackageName}.{zippedPackage.PackageVersion}{MigrationHelper.EncryptedPackageMetaLabel}.zip");
        // The key is derived from the same password that the migrator received for the export.
        var key = AesEncryption.GetEncryptionKey(arguments.MigrationPartialExportProperties.Password.Value);

        await using var reader = File.OpenRead(zippedPackage.PackagePathUsing(workspace));
        await using var rawOutputStream = new FileStream(securePackageFile, FileMode.Create, FileAccess.Write);
        // The three using declarations are disposed in reverse order when the method ends, so the
        // encrypting stream is flushed into the file stream before that file is closed and its
        // path is returned.
        await using var encryptedOutputStream = MasterKeyEncryption.WriteCiphertextTo(key!, rawOutputStream);
        await reader.CopyToAsync(encryptedOutputStream, cancellationToken);

        return securePackageFile;
    }

    ZippedMigrationPackageInfo ZipPackageIn(IScriptWorkspace workspace)
    {
        // If the arguments leave the package id or version null, fixed and random fallbacks are
        // used; the random suffix gives each run a distinct prerelease version.
        var packageName = arguments.MigrationPartialExportProperties.PackageId ?? "Octopus.Space.Migration";
        var packageVersion = arguments.MigrationPartialExportProperties.PackageVersion ?? $"1.0.0-{RandomStringGenerator.Generate(8)}";

        var zippedPackage = new ZippedMigrationPackageInfo(packageName, packageVersion);

        using var outputStream = File.OpenWrite(zippedPackage.PackagePathUsing(workspace));
        using var archive = (ZipArchive)ZipArchive.CreateArchive();
        // Only the contents of the export directory are archived, not the directory itself.
        archive.AddAllFromDirectory(MigrationDirectory(workspace));
        archive.SaveTo(outputStream);

        return zippedPackage;
    }

    static string MigrationDirectory(IScriptWorkspace workspace)
    {
        return Path.Combine(workspace.WorkingDirectory, "export");
    }

    async Task<CreatedPackageInfo> PushToFeed(MigrationPartialExportProperties migration, string packageFile, CancellationToken cancellationToken)
    {
        // When DestinationPackageFeed is a valid URI, the package goes to that server; in every
        // other case, including null, it goes to this instance's built-in feed.
        return MigrationHelper.IsValidUri(migration.DestinationPackageFeed)
            ? await PushToDestinationFeed(migration, packageFile, cancellationToken)
            : await PushToLocalBuiltInFeed(migration, packageFile, cancellationToken);
    }

    async Task<CreatedPackageInfo> PushToDestinationFeed(MigrationPartialExportProperties migration, string packageFile, CancellationToken cancellationToken)
    {
        taskLog.Info($"Pushing the {(migration.EncryptPackage ? "encrypted " : string.Empty)}package to the destination feed {migration.DestinationPackageFeed}.");
        var resource = await PushPackageToDestinationServer(migration.DestinationPackageFeed, migration.DestinationApiKey, packageFile,
            migration.DestinationPackageFeedSpaceId, cancellationToken);

        return new CreatedPackageInfo(resource);
    }

    async Task<CreatedPackageInfo> PushToLocalBuiltInFeed(MigrationPartialExportProperties migration, string packageFile, CancellationToken cancellationToken)
    {
        taskLog.Info($"Adding the {(migration.EncryptPackage ? "encrypted " : string.Empty)}package to the built-in package feed.");
        // Package id and version are read from the package file itself, so the encrypted file name
        // must still parse as a package name.
        var packageData = packageExtractor.GetIndexPackageData(packageFile, taskLog);
        // The interpolation yields "An encrypted package …" or "A package …" depending on
        // EncryptPackage.
        packageData.Description = $"A{(migration.EncryptPackage ? "n encrypted " : " ")}package (created using space-partial-export) for projects: {string.Join(", ", migration.Projects)}.";

        // The first context switch only resolves a concrete space id, using the default space when
        // SpaceId is null or empty; the second switch works inside that resolved space.
        var spaceId = await spaceContextSwitcher.PerformInSpaceContext<Lazy<ISpecificSpacePartition>, SpaceId>(
            string.IsNullOrEmpty(migration.SpaceId?.Value) ? SpacePartitionsDefinition.DefaultSpace(null) : SpacePartitionsDefinition.SpecificSpace(migration.SpaceId),
            (spacePartition, _) => Task.FromResult(spacePartition.Value.GetSpaceId<Core.Model.NuGet.IndexedPackage>()), cancellationToken);

        await spaceContextSwitcher.PerformInSpaceContext<ILifetimeScope>(SpacePartitionsDefinition.SpecificSpace(spaceId), async (lifetimeScope, ct) =>
        {
            var builtInPackageRepository = lifetimeScope.Resolve<IBuiltInPackageRepository>();
            var idAllocator = lifetimeScope.Resolve<IIdAllocator>();

            // An existing package with the same id and version is removed, and a Deleted event is
            // recorded, before the new one is added; the add therefore never collides with an
            // earlier export.
            var existingPackage = await builtInPackageRepository.GetIndexedPackageAsync(packageData.PackageId, packageData.Version, ct);
            if (existingPackage is not null)
                await builtInPackageRepository.RemovePackage(existingPackage, p =>
                    Event.Build(EventCategory.Deleted, spaceId)
                        .Append("Package ")
                        .Append(p.PackageId)
                        .Append(" version ")
                        .Append(p.Version.ToString())
                        .Append(" was deleted from the built-in repository due to a name clash with package being created using space-partial-export migration"), ct);

            // A fresh id is allocated for every add, even when a clashing package was just
            // removed.
            var packageId = await idAllocator.AllocateIdAsync<Core.Model.NuGet.IndexedPackage, string>(cancellationToken);
            var package = packageData.MapToNewIndexedPackage(spaceId, packageId);

            await builtInPackageRepository.AddPackage(package, packageFile, ct);
        }, cancellationToken);

        // The id and version reported here come from the parsed package data, not from the
        // arguments.
        return new CreatedPackageInfo(packageData.PackageId, packageData.Version.ToString());
    }

    async Task<PackageFromBuiltInFeedResource> PushPackageToDestinationServer(string server,
        SensitiveString apiKey,
        string packageFile,
        string feedSpaceId,
        CancellationToken cancellationToken)
    {
        // The multipart boundary is the current local time's tick count in hexadecimal, so it
        // changes on every call.
        var boundary = "----------------------------" + clock.GetLocalTime().DateTime.Ticks.ToString("x");
        // The API key travels as a header on the multipart content, not as a request header.
        using var multipartContent = new MultipartFormDataContent(boundary) { Headers = { { "X-Octopus-ApiKey", apiKey.Value } } };
        await using var packageFileStream = new FileStream(packageFile, FileMode.Open);
        multipartContent.Add(new StreamContent(packageFileStream), "File", Path.GetFileName(packageFile));

        var packageUrl = BuildPackageUrl(server, feedSpaceId);
        using var response = await httpClient.PostAsync(packageUrl, multipartContent, cancellationToken);
        taskLog.Verbose($"Received response {response.StatusCode}, {response.ReasonPhrase}'.");
        // Only 201 Created counts as success; any other status, including 200, throws and leads to
        // the failure callback.
        if (response.StatusCode != System.Net.HttpStatusCode.Created)
        {
            throw new Exception($"Received error (HTTP {response.StatusCode}: {response.ReasonPhrase}).");
        }

        using var streamReader =
            new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken) ?? throw new Exception("Invalid response stream."));
        // Deserialisation uses the API serializer settings, so the response is read in the same
        // JSON shape as the server's API resources.
        var serializer = JsonSerializer.CreateDefault(jsonSerialization.GetApiSerializerSettings(null));

        return serializer.Deserialize<PackageFromBuiltInFeedResource>(new JsonTextReader(streamReader)) ??
               throw new Exception("Deserialize of PackageFromBuiltInFeedResource returned null");
    }

    static string BuildPackageUrl(string server, string feedSpaceId)
    {
        // For example, feedSpaceId "Spaces-1" gives
        // "{server}/api/Spaces-1/packages/raw?replace=True", while a blank value gives
        // "{server}/api/packages/raw?replace=True".
        var defaultApi = string.IsNullOrWhiteSpace(feedSpaceId)
            ? "/api"
            : $"/api/{feedSpaceId}";
        // Interpolating a bool writes "True", which is the text the query string receives.
        var replace = true;

        return $"{server}{defaultApi}/packages/raw?replace={replace}";
    }

    /// <summary>
    /// Holds the name and version chosen for the zip, so that ZipPackageIn and
    /// EncryptZippedPackageIn derive the same workspace path from it.
    /// </summary>
    readonly struct ZippedMigrationPackageInfo
    {
        internal ZippedMigrationPackageInfo(string name, string version)
        {
            PackageName = name;
            PackageVersion = version;
        }

        internal string PackageName { get; }
        internal string PackageVersion { get; }
        internal string PackagePathUsing(IScriptWorkspace workspace)
            => workspace.ResolvePath($"{PackageName}.{PackageVersion}.zip");
    }

    /// <summary>
    /// Holds the id and version reported back to the log and callbacks, whether they came from the
    /// remote response or from local package data.
    /// </summary>
    readonly struct CreatedPackageInfo
    {
        internal CreatedPackageInfo(string id, string version)
        {
            PackageId = id;
            PackageVersion = version;
        }

        internal CreatedPackageInfo(Core.Packages.IPackage package)
            : this(package.PackageId, package.Version.ToString())
        { }

        internal CreatedPackageInfo(Server.MessageContracts.PackageResource package)
            : this(package.PackageId, package.Version)
        { }

        internal string PackageId { get; }
        internal string PackageVersion { get; }
    }

    /// <summary>
    /// Being protected and virtual lets a derived class supply a different workspace for the same
    /// ticket.
    /// </summary>
    protected virtual IScriptWorkspace CreateWorkspace(ScriptTicket scriptTicket)
    {
        return workspaceFactory.GetWorkspace(scriptTicket);
    }
}
