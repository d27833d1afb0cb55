/*
 * Supplies a project's persistence settings by loading the project document for one fixed id from
 * a read-only document store.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class ProjectPersistenceSettingsProvider : IProjectPersistenceSettingsProvider
{
    readonly ProjectId projectId;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public ProjectPersistenceSettingsProvider(ProjectId projectId, IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectId = projectId;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<PersistenceSettings> GetPersistenceSettings(CancellationToken cancellationToken)
    {
        // The document is fetched again on every call, so this class keeps no copy and returns
        // settings as stored at call time.
        var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
        return project.PersistenceSettings;
    }
}
