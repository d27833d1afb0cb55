/*
 * Handles the command that starts a migration import. It rejects the request under a cloud-hosted
 * license, then turns the command into MigrationImportProperties with the password wrapped as a
 * sensitive string. The server task factory builds an import task from those properties, and the
 * handler stores the task and pulses the server task queue. The response repeats the stored
 * settings, adds the new task id and empties the password.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Migrations.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Mediator;
using MigrationImportResource = CalvaDor.MessageContracts.Features.Migrations.MigrationImportResource;

namespace Octopus.Core.Features.Migrations;

class CreateMigrationImportTaskCommandHandler : IHandleCommand<CreateMigrationImportTaskCommand, CreateMigrationImportTaskResponse>
{
    public CreateMigrationImportTaskCommandHandler(
        IBlockingThreadCoordinator blockingThreadCoordinator,
        IServerTaskFactory serverTaskFactory,
        IDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore,
        ILicenseChecker licenseChecker
    )
    {
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.serverTaskFactory = serverTaskFactory;
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.licenseChecker = licenseChecker;
    }

    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore;
    readonly ILicenseChecker licenseChecker;

    public async Task<CreateMigrationImportTaskResponse> Handle(CreateMigrationImportTaskCommand command, CancellationToken cancellationToken)
    {
        var license = licenseChecker.CheckCurrentLicense();
        // The license is checked first, so nothing is created or queued when the effective key's
        // hosting is the cloud environment; the DomainException ends the request.
        if (license.EffectiveLicenseKey.Hosting == Licensing.LicenseKeys.LicenseKey.HostEnvironment.OctopusCloud)
        {
            throw new DomainException("The Migration API is not currently supported on Octopus Cloud");
        }
        
        var migrationImportProperties = CreateMigrationImportProperties(command);
        // The factory only builds the task and the handler stores it, so cancellation during the
        // factory call leaves nothing stored.
        var task = await serverTaskFactory.MigrationImport(migrationImportProperties, cancellationToken);
        await serverTaskDocumentStore.Add(task, cancellationToken);
        // The pulse follows Add, so the signal goes out only once the task is in the store.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
        return new CreateMigrationImportTaskResponse(MapToMigrationImportResource(task, migrationImportProperties));
    }

    /// <summary>
    /// Copies the command field by field. The password becomes a sensitive string, and
    /// PackageFeedSpaceId becomes null when no space id was given.
    /// </summary>
    static MigrationImportProperties CreateMigrationImportProperties(CreateMigrationImportTaskCommand command)
    {
        return new MigrationImportProperties(command.Password.ToSensitiveString())
        {
            PackageId = command.PackageId.Value,
            PackageVersion = command.PackageVersion,
            FailureCallbackUri = command.FailureCallbackUri,
            SuccessCallbackUri = command.SuccessCallbackUri,
            OverwriteExisting = command.OverwriteExisting,
            IsDryRun = command.IsDryRun,
            IsEncryptedPackage = command.IsEncryptedPackage,
            DeletePackageOnCompletion = command.DeletePackageOnCompletion,
            PackageFeedSpaceId = command.PackageFeedSpaceId?.Value
        };
    }

    /// <summary>
    /// Builds the response from the properties rather than from the command and adds the task id.
    /// Password is set to an empty string, so the response does not carry the submitted password.
    /// </summary>
    static MigrationImportResource MapToMigrationImportResource(Model.ServerTasks.ServerTask task, MigrationImportProperties source)
    {
        return new MigrationImportResource()
        {
            TaskId = task.Id,
            Password = string.Empty,
            PackageId = source.PackageId,
            PackageVersion = source.PackageVersion,
            PackageFeedSpaceId = source.PackageFeedSpaceId,
            IsEncryptedPackage = source.IsEncryptedPackage,
            IsDryRun = source.IsDryRun,
            OverwriteExisting = source.OverwriteExisting,
            DeletePackageOnCompletion = source.DeletePackageOnCompletion,
            SuccessCallbackUri = source.SuccessCallbackUri,
            FailureCallbackUri = source.FailureCallbackUri
        };
    }
}
