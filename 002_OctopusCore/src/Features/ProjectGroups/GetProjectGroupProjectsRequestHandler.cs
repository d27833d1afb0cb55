/*
 * Returns one page of the projects that belong to a given project group, in name order. It reads
 * skip and take from the request and loads the group to get its Id. It then queries projects by
 * that group Id, getting the page and the total count in one call. Finally it converts the
 * projects through the project resource creator and wraps them in a paginated collection tied to
 * the group-projects route in the request's space.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ProjectGroups;

namespace Octopus.Core.Features.ProjectGroups
{
    class GetProjectGroupProjectsRequestHandler : IHandleRequest<GetProjectGroupProjectsRequest, GetProjectGroupProjectsResponse>
    {
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly ICreateProjectResourceFromProject projectResourceCreator;

        public GetProjectGroupProjectsRequestHandler(
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            ICreateProjectResourceFromProject projectResourceCreator)
        {
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.projectResourceCreator = projectResourceCreator;
        }

        public async Task<GetProjectGroupProjectsResponse> Handle(GetProjectGroupProjectsRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();

            // The loaded group's Id, not the raw request value, drives both the project filter and
            // the extra route value below.
            var projectGroup = await projectGroupDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            var (projects, totalCount) = await projectDocumentStore.Query()
                .Where(x => x.ProjectGroupId == projectGroup.Id)
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(skip, take, cancellationToken);

            return new GetProjectGroupProjectsResponse(
                (await projectResourceCreator.CreateMany(projects, cancellationToken))
                .ToPaginatedCollection(
                    Route.Api.ForSpace(request.SpaceId).ProjectGroups.Projects,
                    skip, take, totalCount, new { projectGroup.Id }));
        }
    }
}
