/*
 * Handles the command that starts a partial migration export for chosen projects. It first refuses
 * under a cloud-hosted license, then copies the command into a MigrationPartialExportResource.
 * That resource is converted into properties, with the password and the destination API key as
 * sensitive strings. A server task is built from the properties, stored, and the task queue is
 * pulsed. The same resource object is then returned as the response, with the task id filled in
 * and both secrets emptied.
 */
using System.Linq;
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
using CalvaDor.MessageContracts.Features.Migrations;

namespace Octopus.Core.Features.Migrations;

class CreateMigrationPartialExportTaskCommandHandler :
    IHandleCommand<CreateMigrationPartialExportTaskCommand, CreateMigrationPartialExportTaskResponse>
{
    public CreateMigrationPartialExportTaskCommandHandler(
        IDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore,
        IBlockingThreadCoordinator blockingThreadCoordinator,
        IServerTaskFactory serverTaskFactory,
        ILicenseChecker licenseChecker
    )
    {
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.serverTaskFactory = serverTaskFactory;
        this.licenseChecker = licenseChecker;
    }

    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly IServerTaskFactory serverTaskFactory;
    readonly IDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore;
    readonly ILicenseChecker licenseChecker;

    public async Task<CreateMigrationPartialExportTaskResponse> Handle(CreateMigrationPartialExportTaskCommand command,
        CancellationToken cancellationToken)
    {
        var license = licenseChecker.CheckCurrentLicense();
        if (license.EffectiveLicenseKey.Hosting == Licensing.LicenseKeys.LicenseKey.HostEnvironment.OctopusCloud)
        {
            throw new DomainException("The Migration API is not currently supported on Octopus Cloud");
        }
        // Project ids and the optional package and destination space ids are reduced to their
        // string values; a missing PackageId or DestinationPackageFeedSpaceId becomes null.
        var migrationPartialExportResource = new MigrationPartialExportResource
        {
            Password = command.Password,
            Projects = command.Projects.Select(x => x.Value).ToList(),
            PackageId = command.PackageId?.Value,
            SpaceId = command.SpaceId,
            PackageVersion = command.PackageVersion,
            IgnoreCertificates = command.IgnoreCertificates,
            IgnoreMachines = command.IgnoreMachines,
            IgnoreDeployments = command.IgnoreDeployments,
            IgnoreTenants = command.IgnoreTenants,
            IncludeTaskLogs = command.IncludeTaskLogs,
            EncryptPackage = command.EncryptPackage,
            DestinationApiKey = command.DestinationApiKey,
            DestinationPackageFeed = command.DestinationPackageFeed,
            DestinationPackageFeedSpaceId = command.DestinationPackageFeedSpaceId?.Value,
            SuccessCallbackUri = command.SuccessCallbackUri,
            FailureCallbackUri = command.FailureCallbackUri
        };

        // The properties are built before the secrets are blanked below, so the task receives the
        // real password and API key; TaskId is not yet set on the resource at this point.
        var properties = ToMigrationPartialExportProperties(migrationPartialExportResource);
        var task = await serverTaskFactory.MigrationPartialExport(properties, cancellationToken);
        await serverTaskDocumentStore.Add(task, cancellationToken);
        // The signal follows Add, so the task is in the store before the queue is woken.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");

        // The request-side resource is reused as the response, so these assignments decide what is
        // returned: the new task id is added and both secrets are replaced with empty strings.
        migrationPartialExportResource.TaskId = task.Id;
        migrationPartialExportResource.Password = string.Empty;
        migrationPartialExportResource.DestinationApiKey = string.Empty;

        return new CreateMigrationPartialExportTaskResponse(migrationPartialExportResource);
    }

    /// <summary>
    /// Copies the resource field by field into the task properties. Password and DestinationApiKey
    /// are wrapped with ToSensitiveString. TaskId copies whatever the resource holds at call time,
    /// which in Handle is before TaskId is assigned.
    /// </summary>
    static MigrationPartialExportProperties ToMigrationPartialExportProperties(MigrationPartialExportResource source)
    {
        return new MigrationPartialExportProperties(source.Password.ToSensitiveString())
        {
            Projects = source.Projects,
            PackageId = source.PackageId,
            SpaceId = source.SpaceId,
            PackageVersion = source.PackageVersion,
            IgnoreCertificates = source.IgnoreCertificates,
            IgnoreMachines = source.IgnoreMachines,
            IgnoreDeployments = source.IgnoreDeployments,
            IgnoreTenants = source.IgnoreTenants,
            IncludeTaskLogs = source.IncludeTaskLogs,
            EncryptPackage = source.EncryptPackage,
            DestinationApiKey = source.DestinationApiKey.ToSensitiveString(),
            DestinationPackageFeed = source.DestinationPackageFeed,
            DestinationPackageFeedSpaceId = source.DestinationPackageFeedSpaceId,
            SuccessCallbackUri = source.SuccessCallbackUri,
            FailureCallbackUri = source.FailureCallbackUri,
            TaskId = source.TaskId
        };
    }
}
