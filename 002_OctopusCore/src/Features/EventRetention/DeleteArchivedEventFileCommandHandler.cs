/*
 * Deletes one archived event export file on request, once the caller holds delete permission and
 * the file is at least 30 days old. The handler checks permission, then extension, then directory
 * and file existence, then age, throwing on the first failure. It captures the file's creation
 * time and size before deletion. Under a cluster-wide mutex it deletes the file, stores an audit
 * event in the current space, logs, and publishes a notification. It then returns the file name.
 */
using NCrontab.Advanced.Extensions;
using Octopus.Core.EventRetention.MessageContracts.Events;
using Octopus.Core.Features.EventRetention.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Security;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Threading;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;
using Octopus.Core.Configuration;
using Serilog;
using Octopus.Time;

namespace Octopus.Core.Features.EventRetention;

public class DeleteArchivedEventFileCommandHandler : IHandleCommand<DeleteArchivedEventFileCommand, DeleteArchivedEventFileResponse>
{
    /// <summary>
    /// Minimum age in days, measured from the file's creation time, before a file may be deleted.
    /// </summary>
    public const int FileCreationDaysThreshold = 30;

    readonly ILogger logger;
    readonly IMediator mediator;
    readonly IOctopusFileSystem fileSystem;
    readonly IOctopusPaths octopusPaths;
    readonly IEventStore eventStore;
    readonly Lazy<ISpacePartition> spacePartition;
    readonly IAccessChecker<EventRetentionFileModel> accessChecker;
    readonly INonThrottledClusterWideMutex clusterWideMutex;
    readonly IOctopusPrincipalProvider octopusPrincipalProvider;
    readonly IClock clock;
    
    /// <summary>
    /// Compared against Path.GetExtension, which returns only the last extension. So
    /// "events.json.gz" yields ".gz" and passes, while ".GZ" fails because the comparison is
    /// case-sensitive.
    /// </summary>
    public readonly string[] SupportedExtensions = [".gz"];

    public DeleteArchivedEventFileCommandHandler(
        ILogger logger,
        IMediator mediator,
        IOctopusFileSystem fileSystem,
        IOctopusPaths octopusPaths,
        IEventStore eventStore,
        Lazy<ISpacePartition> spacePartition,
        IAccessChecker<EventRetentionFileModel> accessChecker,
        INonThrottledClusterWideMutex clusterWideMutex,
        IOctopusPrincipalProvider octopusPrincipalProvider,
        IClock clock)
    {
        this.logger = logger;
        this.mediator = mediator;
        this.fileSystem = fileSystem;
        this.octopusPaths = octopusPaths;
        this.eventStore = eventStore;
        this.spacePartition = spacePartition;
        this.accessChecker = accessChecker;
        this.clusterWideMutex = clusterWideMutex;
        this.octopusPrincipalProvider = octopusPrincipalProvider;
        this.clock = clock;
    }

    public async Task<DeleteArchivedEventFileResponse> Handle(
        DeleteArchivedEventFileCommand request,
        CancellationToken cancellationToken)
    {
        // A placeholder model built only so the delete permission check runs before any file
        // lookup.
        var model = new EventRetentionFileModel("does-not-matter");

        accessChecker.AssertCanDelete(model);

        if (!SupportedExtensions.Contains(Path.GetExtension(request.FileName)))
        {
            throw new ArgumentException("The file extension is not supported. Supported extensions: " + string.Join(", ", SupportedExtensions));
        }

        // A missing export directory is reported the same way as a missing file, so callers see
        // one not-found error for both.
        if (!fileSystem.DirectoryExists(octopusPaths.EventExportDirectory))
        {
            throw new EntityNotFoundException($"The archived event file '{request.FileName}' was not found");
        }

        // Matches on the exact, case-sensitive file name of each enumerated entry. A request
        // carrying a directory part never matches.
        var eventFile = fileSystem.EnumerateFiles(octopusPaths.EventExportDirectory).FirstOrDefault(filePath =>
            Path.GetFileName(filePath).Equals(request.FileName));

        // FirstOrDefault yields null when no name matches, and that case lands here.
        if (eventFile.IsNullOrWhiteSpace())
        {
            throw new EntityNotFoundException($"The archived event file '{request.FileName}' was not found");
        }

        if (!CanBeDeleted(eventFile))
        {
            throw new ArgumentException($"Unable to delete the selected file as it is not older than {FileCreationDaysThreshold} days");
        }

        // Built before deletion because the creation time and size can no longer be read once the
        // file is gone.
        var archivedEventFileEvent = new ArchivedEventFileAccessedEvent(ArchivedEventFileEventType.ArchivedEventFileDeleted,
            octopusPrincipalProvider.UserId,
            request.FileName,
            fileSystem.GetFileCreationTimeUtc(eventFile).ToString(),
            fileSystem.GetFileSize(eventFile));

        // Serialises the delete, audit store and publish with any other holder of this mutex name
        // across the cluster.
        using (await clusterWideMutex.Acquire("ArchivedEventFileResource", cancellationToken))
        {
            await fileSystem.DeleteFileAsync(eventFile, cancellationToken);
            // The audit event is attached to the current space, or to none when the partition has
            // no space.
            await eventStore.StoreAsync(new EventBuilder(EventCategory.Deleted, spacePartition.Value.GetSpaceIdOrNull<Event>()).Append($"The archived event file {request.FileName} was deleted"), cancellationToken);
            logger.Verbose("The archived event file {FileName} has been deleted", request.FileName);
            
            await mediator.Publish(archivedEventFileEvent, cancellationToken);
            
            return new DeleteArchivedEventFileResponse(request.FileName);
        }
    }

    /// <summary>
    /// Adds the threshold to the creation time and compares it with now. A file created 29 days ago
    /// gives tomorrow, which is later than now, so it is refused. A file exactly 30 days old gives
    /// now, and equality allows the delete.
    /// </summary>
    bool CanBeDeleted(string filePath)
    {
        return fileSystem.GetFileCreationTimeUtc(filePath).AddDays(FileCreationDaysThreshold) <= clock.GetUtcTime();
    }
}
