/*
 * Records the hash of the first commit seen for a Git-backed project and never overwrites it
 * afterwards. Handle loads the project named by a CommitPushedEvent. It saves the project only
 * when its persistence settings are Git-based and no initial commit is set yet.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Projects.Rules.WhenAProjectsGitRepositoryHasNewCommits;

public class RecordInitialGitCommit : IHandleEvent<CommitPushedEvent>
{
    private readonly IDocumentStore<Project, string> projectDocumentStore;

    public RecordInitialGitCommit(IDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task Handle(CommitPushedEvent e, CancellationToken cancellationToken)
    {
        // Commit events with no project id are ignored.
        if (e.ProjectId == null) return;
        var project = await projectDocumentStore.GetAsync(e.ProjectId.Value, cancellationToken);
        if (project.PersistenceSettings is GitPersistenceSettings persistenceSettings &&
            persistenceSettings.InitialCommit == null)
        {
            persistenceSettings.InitialCommit = e.CommitHash;
            await projectDocumentStore.Update(project, cancellationToken);
        }
    }
}
