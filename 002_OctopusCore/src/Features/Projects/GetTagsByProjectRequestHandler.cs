/*
 * Lists a project's Git tags, optionally filtered by name, as one page of tag resources with
 * links. All tags are read from the repository and filtered by GitRefSearch. Paging is applied in
 * memory after the filter. The project document is loaded to build the collection's route and each
 * tag's links.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects
{
    public class GetTagsByProjectRequestHandler : IHandleRequest<GetTagsByProjectRequest, GetTagsByProjectResponse>
    {
        readonly IGitRepositoryFactory gitRepositoryFactory;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public GetTagsByProjectRequestHandler(IGitRepositoryFactory gitRepositoryFactory, IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.projectDocumentStore = projectDocumentStore;
        }

        public async Task<GetTagsByProjectResponse> Handle(GetTagsByProjectRequest request, CancellationToken cancellationToken)
        {
            var gitRepository = await gitRepositoryFactory.GetOrCreate(request.ProjectId, cancellationToken);
            var tags = await gitRepository.ListTags(cancellationToken);
            // The array lets the matches be counted once and then paged. This makes the total the
            // number of all matches, not just the returned page.
            var matchingTags = GitRefSearch.GetMatches(tags, request.SearchByName).ToArray();

            // GetPaginationValues is given 0 and 30 and returns the skip and take used for both
            // the slice and the collection's link.
            var (skip, take) = request.GetPaginationValues(0, 30);
            var total = matchingTags.Length;

            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            // The project path is built with a null Git ref, so the route is not tied to a branch
            // or tag.
            var projectPath = new ProjectPathWithGitRef(project.Id.ToProjectId(), null);
            // A direct cast throws InvalidCastException if the route returned for this project is
            // not a ProjectRoutesForGitProject.
            var routesForProject = (ProjectRoutesForGitProject)Route.Api.ForSpace(request.SpaceId).ForProject(projectPath);

            // With 45 matches, a skip of 30 and a take of 30, the page holds 15 tags and reports a
            // total of 45.
            var response = matchingTags
                .Skip(skip)
                .Take(take)
                .Select(tag =>
                {
                    var gitTagResource = new GitTagResource(tag.ToShortName(), tag.ToCanonicalName())
                    {
                        Links = GitLinksHelper.GetLinks(project, tag)
                    };
                    return gitTagResource;
                })
                .ToPaginatedCollection(routesForProject.GetTags.ResolvePartial(new { skip, take }),
                    skip,
                    take,
                    total,
                    request);

            return new GetTagsByProjectResponse(response);
        }
    }
}
