/*
 * Resolves a commit hash in a project's Git repository and returns it as a commit resource with
 * links. Handle opens the repository through the factory and resolves the hash as a ref. It
 * rejects anything that is not a commit reference. Only then does it load the project, which it
 * uses solely to build the links.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using Octopus.Git;
using Octopus.Git.Repositories.References;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects;

public class GetCommitByHashRequestHandler : IHandleRequest<GetCommitByHashRequest, GetCommitByHashResponse>
{
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetCommitByHashRequestHandler(IGitRepositoryFactory gitRepositoryFactory, IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetCommitByHashResponse> Handle(GetCommitByHashRequest request, CancellationToken cancellationToken)
    {
        var repository = await gitRepositoryFactory.GetOrCreate(request.ProjectId, cancellationToken);
        var commit = await repository.ResolveGitRefOrNull(request.Hash.ToCanonicalName(), cancellationToken);

        // The pattern check covers two cases: a null result and a reference whose target is not a
        // GitCommit. Both end in the same not-found error, which names the requested hash.
        if (commit is not GitRepositoryReference<GitCommit> validatedCommit)
            throw new EntityNotFoundException($"No commit with the hash '{request.Hash}' exists in the repository")
                .WithEntityType<GitCommit>()
                .WithEntityName<GitCommit>(request.Hash);

        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // The resource carries the short and canonical names of the resolved commit target, not
        // the raw hash text from the request.
        var resource = new GitCommitResource(validatedCommit.Target.ToShortName(), validatedCommit.Target.ToCanonicalName());
        resource.Links = GitLinksHelper.GetLinks(project, validatedCommit.Target);

        return new GetCommitByHashResponse(resource);
    }
}
