/*
 * Looks up one tag in a project's Git repository by name and returns it as a tag resource with
 * links. The handler gets the repository for the project from the factory and looks the tag up by
 * its canonical name. If the tag is missing it throws a not-found error; otherwise it loads the
 * project document, which the link helper needs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects
{
    public class GetTagByNameRequestHandler : IHandleRequest<GetTagByNameRequest, GetTagByNameResponse>
    {
        readonly IGitRepositoryFactory gitRepositoryFactory;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public GetTagByNameRequestHandler(IGitRepositoryFactory gitRepositoryFactory, IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.projectDocumentStore = projectDocumentStore;
        }

        public async Task<GetTagByNameResponse> Handle(GetTagByNameRequest request, CancellationToken cancellationToken)
        {
            var gitRepository = await gitRepositoryFactory.GetOrCreate(request.ProjectId, cancellationToken);
            // The requested name is turned into canonical form for the lookup, while the error
            // below reports the name as the caller sent it.
            var tag = await gitRepository.GetTag(request.TagName.ToCanonicalName(), cancellationToken);

            if (tag == null)
            {
                // The exception records both the GitTag entity type and the requested name.
                throw new EntityNotFoundException($"No tag with the name '{request.TagName}' exists in the repository").WithEntityType<GitTag>().WithEntityName<GitTag>(request.TagName);
            }

            // The project is loaded only after the tag is found, so a missing tag fails before any
            // document-store read.
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            // The resource carries both the short and the canonical form of the tag's name.
            var gitTagResource = new GitTagResource(tag.ToShortName(), tag.ToCanonicalName())
            {
                Links = GitLinksHelper.GetLinks(project, tag)
            };

            return new GetTagByNameResponse(gitTagResource);
        }
    }
}
