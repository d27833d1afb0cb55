using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using Octopus.Core.Security.Permissions;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects;

/// <summary>
/// Creates a Git branch for a project. It loads the project, checks that the caller may update it,
/// and creates the branch from the given base ref in the project's repository. It returns a
/// GitBranchResource with short and canonical names, a protection flag and links.
/// </summary>
public class CreateBranchCommandV2Handler : IHandleCommand<CreateBranchCommandV2, CreateBranchResponseV2>
{
    private readonly IGitRepositoryFactory gitRepositoryFactory;
    private readonly IDocumentStore<Project, string> projectDocumentStore;

    public CreateBranchCommandV2Handler(IGitRepositoryFactory gitRepositoryFactory, IDocumentStore<Project, string> projectDocumentStore)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<CreateBranchResponseV2> Handle(CreateBranchCommandV2 command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        // The update permission is checked before the repository is touched. A denied caller
        // therefore never causes a repository to be created or a branch to be added.
        var accessChecker = (await projectDocumentStore.GetQueryExecutorAsync(cancellationToken)).GetAccessChecker<Project>();
        accessChecker.AssertCanUpdate(project);

        // Gets the project's repository, creating it when needed.
        var gitRepository = await gitRepositoryFactory.GetOrCreate(command.ProjectId, cancellationToken);

        // The new branch starts from the command's base Git reference.
        var branch = await gitRepository.CreateBranch(command.NewBranchName, command.BaseGitRef, cancellationToken);

        // The protection flag is worked out per project, so the same branch name can be protected
        // in one project and not in another.
        var resource = new GitBranchResource(
            branch.ToShortName(),
            branch.ToCanonicalName(),
            branch.IsProtectedForProject(project))
        {
            Links = GitLinksHelper.GetLinks(project, branch)
        };

        return new(resource);
    }
}
