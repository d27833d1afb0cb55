/*
 * Returns the defects recorded on a release as a resource collection with a self link and a link
 * template. A missing release raises a DomainException naming the release and space. Each defect
 * becomes a DefectResource with its description, status, last-modified metadata and an empty link
 * set. The collection is returned as one unpaged block.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Releases;

public class GetReleaseDefectsRequestHandler : IHandleRequest<GetReleaseDefectsRequest, GetReleaseDefectsResponse>
{
    readonly IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore;

    public GetReleaseDefectsRequestHandler(IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore)
    {
        this.releaseDocumentStore = releaseDocumentStore;
    }

    public async Task<GetReleaseDefectsResponse> Handle(GetReleaseDefectsRequest request, CancellationToken cancellationToken)
    {
        var release = await releaseDocumentStore.GetOrNullAsync(request.ReleaseId, cancellationToken);
        if (release == null)
        {
            throw new DomainException($"Release {request.ReleaseId} not found in Space {request.SpaceId}");
        }
            
        // A null defect list is treated as empty, so the mapping and the count below still work
        // and give zero results.
        var defects = release.ReleaseDefects ?? new List<Defect>();
        // Select is lazy: the metadata lookups run only when the resource collection is
        // enumerated.
        var resources = defects.Select(defect =>
        {
            var metaData = defect.GetMetadata();
                
            return new DefectResource
            {
                Description = defect.Description,
                Status = defect.Status,
                LastModifiedBy = metaData.LastModifiedBy,
                LastModifiedOn = metaData.LastModifiedOn,
                Links = new()
            };
        });

        // The self link resolves this template with the release id as "Id", and the "Template"
        // link keeps it unresolved.
        var template = Route.Api.ForSpace(request.SpaceId).Defects.Index;
        var links = LinkCollection.Self(UrlTemplate.Resolve(template, new Dictionary<string, object?> { { "Id", release.Id } }, false))
            .Add("Template", template);

        // ItemsPerPage of int.MaxValue presents the whole list as a single page. TotalResults
        // equals the number of defects on the release.
        return new GetReleaseDefectsResponse(new ResourceCollection<DefectResource>(resources, links)
        {
            ItemsPerPage = int.MaxValue,
            TotalResults = defects.Count
        });
    }
}
