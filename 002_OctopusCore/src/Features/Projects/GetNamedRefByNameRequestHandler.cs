/*
 * Looks up one named Git reference by its exact name in a project's repository and returns it with
 * its protection state and links. Handle fetches the ref first and loads the project only once the
 * ref exists. The project is needed both for IsProtectedForProject and for building the links.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class GetNamedRefByNameRequestHandler : IHandleRequest<GetNamedRefByNameRequest, GetNamedRefByNameResponse>
{
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetNamedRefByNameRequestHandler(IGitRepositoryFactory gitRepositoryFactory, IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetNamedRefByNameResponse> Handle(GetNamedRefByNameRequest request, CancellationToken cancellationToken)
    {
        var repository = await gitRepositoryFactory.GetOrCreate(request.ProjectId, cancellationToken);
        var requestRefName = request.RefName.Value;
        var namedRef = await repository.GetExactNamedRef(requestRefName, cancellationToken);

        // A missing ref is reported as not found with the resource type attached. Unlike the
        // commit lookup, no entity name is attached, so the requested name appears only in the
        // message text.
        if (namedRef is null)
        {
            throw new EntityNotFoundException($"No git ref with the name '{requestRefName}' exists in the repository")
                .WithEntityType<GitNamedRefByNameResource>();
        }

        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        var resource = new GitNamedRefByNameResource(namedRef.ToShortName(), namedRef.ToCanonicalName(), namedRef.IsProtectedForProject(project));
        resource.Links = GitLinksHelper.GetLinks(project, namedRef);

        return new GetNamedRefByNameResponse(resource);
    }
}
