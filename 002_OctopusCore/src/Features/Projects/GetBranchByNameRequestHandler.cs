/*
 * Looks up a single branch by name in a project's Git repository and returns it as a branch
 * resource. The repository is obtained or created for the project, the branch is found by
 * canonical name, and only after a hit is the project loaded to decide branch protection and build
 * links.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;

namespace Octopus.Core.Features.Projects;

public class GetBranchByNameRequestHandler : IHandleRequest<GetBranchByNameRequest, GetBranchByNameResponse>
{
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetBranchByNameRequestHandler(IGitRepositoryFactory gitRepositoryFactory,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetBranchByNameResponse> Handle(GetBranchByNameRequest request,
        CancellationToken cancellationToken)
    {
        var gitRepository = await gitRepositoryFactory.GetOrCreate(request.ProjectId, cancellationToken);
        // The requested name is turned into its canonical form before the lookup, so the caller
        // can pass the short name.
        var branch = await gitRepository.GetBranch(request.BranchName.ToCanonicalName(), cancellationToken);

        // A missing branch becomes EntityNotFoundException tagged with the branch type and the
        // requested name, before the project is read.
        if (branch is null)
            throw new EntityNotFoundException($"No branch with the name '{request.BranchName}' exists in the repository")
                .WithEntityType<GitBranch>()
                .WithEntityName<GitBranch>(request.BranchName);

        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // The resource carries short and canonical names and whether this project treats the
        // branch as protected.
        return new GetBranchByNameResponse(new GitBranchResource(branch.ToShortName(), branch.ToCanonicalName(), branch.IsProtectedForProject(project))
        {
            Links = GitLinksHelper.GetLinks(project, branch)
        });
    }
}
