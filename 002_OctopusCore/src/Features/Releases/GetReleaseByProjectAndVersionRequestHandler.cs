/*
 * Finds a release by project id and version string and returns it as a release resource. When
 * nothing matches, it loads the project only to put its name in an EntityNotFoundException that
 * also carries the entity type, project id and requested version.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Releases;

public class GetReleaseByProjectAndVersionRequestHandler : IHandleRequest<GetReleaseByProjectAndVersionRequest, GetReleaseByProjectAndVersionResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore;

    public GetReleaseByProjectAndVersionRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore)
    {
        this.projectStore = projectStore;
        this.releaseStore = releaseStore;
    }

    public async Task<GetReleaseByProjectAndVersionResponse> Handle(GetReleaseByProjectAndVersionRequest request, CancellationToken cancellationToken)
    {
        // The filter keeps the project's releases, then takes the first whose version equals the
        // request. If several match, the one returned depends on the order the query yields them.
        var release = releaseStore.Query().Where(r => r.ProjectId == request.ProjectId).FirstOrDefault(r => r.Version == request.Version);

        if (release is not null)
        {
            return new GetReleaseByProjectAndVersionResponse(release.ToReleaseResource());
        }

        // The project is read only on this miss path, to name it in the error.
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);

        throw new EntityNotFoundException($"Release '{request.Version}' for project '{project.Name}' was not found.")
            .WithEntityType<Release>()
            .WithData("ProjectId", request.ProjectId)
            .WithData("ReleaseVersion", request.Version);
    }
}
