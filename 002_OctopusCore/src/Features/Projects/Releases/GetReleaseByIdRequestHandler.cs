/*
 * Loads a release by its id from the read-only release store and returns it mapped to a release
 * resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Projects.Releases
{
    public class GetReleaseByIdRequestHandler : IHandleRequest<GetReleaseByIdRequest, GetReleaseByIdResponse>
    {
        private readonly IReadOnlyDocumentStore<Core.Model.Projects.Release, ReleaseId> releases;

        public GetReleaseByIdRequestHandler(IReadOnlyDocumentStore<Core.Model.Projects.Release, ReleaseId> releases)
        {
            this.releases = releases;
        }

        public async Task<GetReleaseByIdResponse> Handle(GetReleaseByIdRequest request, CancellationToken cancellationToken)
        {
            // The result of GetAsync goes straight into ToReleaseResource with no null check here,
            // so a missing id is handled by whatever those two calls do.
            var release = await this.releases.GetAsync(request.Id, cancellationToken);
            var releaseResource = release.ToReleaseResource();
            return new GetReleaseByIdResponse(releaseResource);
        }
    }
}
