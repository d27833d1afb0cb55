/*
 * Returns one page of releases from the store, newest Assembled time first, timing the work
 * through a logged operation. Skip and take come from the request. The store returns the page with
 * the total release count, and the page is mapped to release resources and wrapped with the
 * space's releases index route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Serilog;

namespace Octopus.Core.Features.Projects.Releases
{
    public class GetReleasesRequestHandler : IHandleRequest<GetReleasesRequest, GetReleasesResponse>
    {
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        readonly ILogger logger;

        public GetReleasesRequestHandler(IReadOnlyDocumentStore<Release, ReleaseId> releaseStore, ILogger logger)
        {
            this.releaseStore = releaseStore;
            this.logger = logger;
        }

        public async Task<GetReleasesResponse> Handle(GetReleasesRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();

            // The message logs the requested page size, not the number of releases found.
            using (var op = logger.BeginTimedOperation("Getting {Count} releases", take))
            {
                var (releasePage, totalCount) = await releaseStore.Query()
                    .OrderByDescending(x => x.Assembled)
                    .ToListWithCountAsync(skip, take, cancellationToken);

                var resourcePage = releasePage.Select(r => r.ToReleaseResource())
                                              .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Releases.Index, skip, take, totalCount, null);
                // Reached only when the query and mapping succeed; an exception leaves the using
                // block without Complete being called.
                op.Complete();
                return new GetReleasesResponse(resourcePage);
            }
        }
    }
}
