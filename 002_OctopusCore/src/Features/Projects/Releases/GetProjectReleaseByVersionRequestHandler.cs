/*
 * Finds one release from a project name and a version. It first asks the mediator for the project
 * by name. It then uses that project's id, together with the version text, to query the release
 * store, and maps the single match to a release resource. The project lookup must come first,
 * because releases are stored against the project id and not the project name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Projects.Releases;

internal class GetProjectReleaseByVersionRequestHandler : IHandleRequest<GetProjectReleaseByVersionRequest, GetProjectReleaseByVersionResponse>
{
    readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
    readonly IMediator mediator;

    public GetProjectReleaseByVersionRequestHandler(IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore, IMediator mediator)
    {
        this.releaseDocumentStore = releaseDocumentStore;
        this.mediator = mediator;
    }

    public async Task<GetProjectReleaseByVersionResponse> Handle(GetProjectReleaseByVersionRequest request, CancellationToken cancellationToken)
    {
        var project = (await mediator.Request<GetProjectByNameRequest, GetProjectByNameResponse>(
                           new GetProjectByNameRequest(request.ProjectName),
                           cancellationToken)).Resource;

        // The filtered rows are loaded into a list and only then reduced with SingleOrDefault.
        // Zero matches give null, and two or more matches with the same project and version throw.
        // The version is compared as text through ToString, so it must format exactly as the
        // stored value.
        var release = (await releaseDocumentStore
                             .Query()
                             .Where(c => c.ProjectId == project.Id.ToProjectId() && c.Version == request.Version.ToString())
                             .ToListAsync(cancellationToken))
                                    .SingleOrDefault();

        // A missing release becomes an EntityNotFoundException that carries the project id and the
        // requested version as data, rather than a null resource.
        if (release == null)
        {
            throw new EntityNotFoundException($"Release {request.Version} for project {request.ProjectName} was not found.")
                .WithEntityType<Release>()
                .WithData("ProjectId", project.Id)
                .WithData("ReleaseVersion", request.Version);
        }

        return new GetProjectReleaseByVersionResponse(release.ToReleaseResource());
    }
}
