/*
 * Lists the .gz files in the event export directory as a paginated collection of resources. After
 * a view check it creates the directory if needed and takes the same cluster-wide lock as the
 * download handler. It then sorts by descending file name, filters by extension, and cuts out one
 * page. Each file on that page is mapped to a resource with its size, times and a self link.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.EventRetention.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Resources.EventRetention;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.EventRetention
{
    class GetArchivedEventFilesRequestHandler : IHandleRequest<GetArchivedEventFilesRequest, GetArchivedEventFilesResponse>
    {
        private readonly IOctopusFileSystem fileSystem;
        private readonly IOctopusPaths octopusPaths;
        private readonly IAccessChecker<EventRetentionFileModel> accessChecker;
        private readonly INonThrottledClusterWideMutex clusterWideMutex;
        public readonly string[] SupportedExtensions = { ".gz" };

        public GetArchivedEventFilesRequestHandler(IOctopusFileSystem fileSystem,
                                                   IOctopusPaths octopusPaths,
                                                   IAccessChecker<EventRetentionFileModel> accessChecker,
                                                   INonThrottledClusterWideMutex clusterWideMutex)
        {
            this.fileSystem = fileSystem;
            this.octopusPaths = octopusPaths;
            this.accessChecker = accessChecker;
            this.clusterWideMutex = clusterWideMutex;
        }

        public async Task<GetArchivedEventFilesResponse> Handle(GetArchivedEventFilesRequest request, CancellationToken cancellationToken)
        {
            // The placeholder id means this check is the same for every archived file.
            accessChecker.AssertCanView(new EventRetentionFileModel("does-not-matter"));

            // The directory is ensured here, whereas the download handler throws not-found when it
            // is absent.
            fileSystem.EnsureDirectoryExists(octopusPaths.EventExportDirectory);
            using var mutex = await clusterWideMutex.Acquire(nameof(ArchivedEventFileResource), cancellationToken);
            // The routes built here supply both the collection link for pagination and each file's
            // self link.
            var routes = Route.Api.ForMixed(null).Events;
            
            // Sorting uses the default, culture-aware comparer on bare names, then the extension
            // filter drops other files without changing the order. For example, b.gz, a.gz and
            // c.txt sort to c.txt, b.gz, a.gz and end up as b.gz, a.gz. ToArray fixes the list so
            // its Length can serve as the total.
            var archivedFiles = fileSystem.EnumerateFiles(octopusPaths.EventExportDirectory)
                                          .OrderByDescending(Path.GetFileName)
                                          .Where(file => SupportedExtensions.Contains(Path.GetExtension(file)))
                                          .ToArray();
            
            // Missing values fall back to skip 0 and take 30. With 45 files, skip 30 and take 30,
            // the page holds the last 15 files while the total stays 45.
            var (skip, take) = request.GetPaginationValues(defaultSkip: 0, defaultTake: 30);
            // Only files on the current page are mapped, so file metadata is read for at most take
            // entries.
            return new GetArchivedEventFilesResponse(
                                                     archivedFiles.Skip(skip).Take(take).Select(
                                                                                                MapToResource(fileSystem, routes))
                                                                  .ToPaginatedCollection(routes.GetArchivedEventFiles, skip, take, archivedFiles.Length, request));
        }

        /// <summary>
        /// Returns a closure over the given fileSystem and routes. Id and Name are both the bare
        /// file name, which is also passed as archivedEventFileName when the self link is resolved.
        /// </summary>
        private Func<string, ArchivedEventFileResource> MapToResource(IOctopusFileSystem fileSystem, EventRoutes routes)
        {
            return file => new ArchivedEventFileResource
            {
                Id = Path.GetFileName(file),
                Name = Path.GetFileName(file),
                CreatedDate = fileSystem.GetFileCreationTimeUtc(file),
                ModifiedDate = fileSystem.GetFileLastWriteTimeUtc(file),
                FileBytes = fileSystem.GetFileSize(file),
                Links = LinkCollection.Self(routes.SelfArchivedEventFile.Resolve(new { archivedEventFileName = Path.GetFileName(file) }))
            };
        }
    }
}
