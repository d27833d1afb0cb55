/*
 * Turns a requested archived event file name into the full path of that file in the event export
 * directory. The handler first checks view access, the extension and that the directory exists. It
 * then takes a cluster-wide lock, finds the file by exact name, stores a Downloaded audit event
 * and publishes an ArchivedEventFileAccessedEvent. Only then does it return the path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NCrontab.Advanced.Extensions;
using Octopus.Core.EventRetention.MessageContracts.Events;
using Octopus.Core.Configuration;
using Octopus.Core.Features.EventRetention.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.EventRetention;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Threading;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.EventRetention
{
    public class DownloadArchivedEventFileRequestHandler : IHandleRequest<DownloadArchivedEventFileRequest, DownloadArchivedEventFileResponse>
    {
        private readonly IMediator mediator;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IOctopusPaths octopusPaths;
        private readonly IEventStore eventStore;
        private readonly Lazy<ISpacePartition> spacePartition;
        private readonly IAccessChecker<EventRetentionFileModel> accessChecker;
        private readonly INonThrottledClusterWideMutex clusterWideMutex;
        private readonly IOctopusPrincipalProvider octopusPrincipalProvider;

        /// <summary>
        /// Compared with case-sensitive equality against Path.GetExtension, which gives only the
        /// last extension. So events.json.gz yields .gz and passes, while events.GZ is rejected.
        /// </summary>
        public readonly string[] SupportedExtensions = { ".gz" };

        public DownloadArchivedEventFileRequestHandler(IMediator mediator,
                                                       IOctopusFileSystem fileSystem,
                                                       IOctopusPaths octopusPaths,
                                                       IEventStore eventStore,
                                                       Lazy<ISpacePartition> spacePartition,
                                                       IAccessChecker<EventRetentionFileModel> accessChecker,
                                                       INonThrottledClusterWideMutex clusterWideMutex,
                                                       IOctopusPrincipalProvider octopusPrincipalProvider)
        {
            this.mediator = mediator;
            this.fileSystem = fileSystem;
            this.octopusPaths = octopusPaths;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            this.accessChecker = accessChecker;
            this.clusterWideMutex = clusterWideMutex;
            this.octopusPrincipalProvider = octopusPrincipalProvider;
        }

        public async Task<DownloadArchivedEventFileResponse> Handle(DownloadArchivedEventFileRequest fileRequest, CancellationToken cancellationToken)
        {
            // The placeholder id is constant, so the result of this check cannot vary with the
            // requested FileName.
            accessChecker.AssertCanView(new EventRetentionFileModel("does-not-matter"));

            // Both validation steps run before the mutex is taken, so a rejected request never
            // waits on the cluster-wide lock.
            if (!SupportedExtensions.Contains(Path.GetExtension(fileRequest.FileName)))
            {
                throw new ArgumentException("The file extension is not supported. The supported extensions: " + string.Join(", ", SupportedExtensions));
            }

            // A missing export directory is reported with the same not-found message as a missing
            // file.
            if (!fileSystem.DirectoryExists(octopusPaths.EventExportDirectory))
            {
                throw new EntityNotFoundException($"The archived event file '{fileRequest.FileName}' was not found");
            }
            // The lock name is the same one the listing handler acquires, so listing and
            // downloading are serialized. The using declaration holds the lock until Handle
            // returns, which also covers the audit store and the publish.
            using var mutex = await clusterWideMutex.Acquire(nameof(ArchivedEventFileResource),
                                                 cancellationToken);
            // Only bare file names are compared, using ordinal, case-sensitive equality. A request
            // for sub/a.gz, or Old.gz when the file is old.gz, therefore matches nothing.
            var eventFile = fileSystem.EnumerateFiles(octopusPaths.EventExportDirectory)
                                      .FirstOrDefault(filePath => Path.GetFileName(filePath).Equals(fileRequest.FileName));

            // FirstOrDefault yields null when no name matches, and that case ends here as not
            // found.
            if (eventFile.IsNullOrWhiteSpace())
            {
                throw new EntityNotFoundException($"The archived event file '{fileRequest.FileName}' was not found");
            }
            
            // The Lazy space partition is first resolved here, after all validation;
            // GetSpaceIdOrNull may give null.
            await eventStore.StoreAsync(
                                        new EventBuilder(EventCategory.Downloaded, spacePartition.Value.GetSpaceIdOrNull<Event>())
                                           .Append($"The archived event file {fileRequest.FileName} was downloaded"),
                                        cancellationToken);
            
            // The creation time goes through the default DateTime.ToString, so its text follows
            // the current culture. Time and size are read from the located path, not the requested
            // name.
            var message = new ArchivedEventFileAccessedEvent(ArchivedEventFileEventType.ArchivedEventFileDownloaded, 
                                                             octopusPrincipalProvider.UserId, 
                                                             fileRequest.FileName, 
                                                             fileSystem.GetFileCreationTimeUtc(eventFile).ToString(), 
                                                             fileSystem.GetFileSize(eventFile));
            await mediator.Publish(message, cancellationToken);

            // Only the full path is returned; this handler never reads the file content.
            return new DownloadArchivedEventFileResponse(eventFile);
        }
    }
}
