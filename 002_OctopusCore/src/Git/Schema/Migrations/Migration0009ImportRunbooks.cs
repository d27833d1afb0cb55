/*
 * Moves a project's runbooks into Git through the runbook conversion service, then reloads the
 * project, sets its runbooks-in-Git flag and saves it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0009ImportRunbooks : IImportStep
{
    /// <summary>
    /// The step works on no single file, so its file name is empty.
    /// </summary>
    public string FileName { get; } = string.Empty;
    private readonly IDocumentStore<Project, string> projectDocumentStore;
    private readonly IRunbookToConvertToGitService gitConverterService;

    public Migration0009ImportRunbooks(IRunbookToConvertToGitService gitConverterService, IDocumentStore<Project, string> projectDocumentStore)
    {
        this.gitConverterService = gitConverterService;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task Execute(MigrationContext context, CancellationToken cancellationToken)
    {
        await gitConverterService.ConvertRunbooks(context.SpaceId, context.ProjectId, false, "Convert Runbooks", context.GitRef, cancellationToken);
            
        // The project is fetched after the conversion finishes. If its conversion state is null,
        // the flag is not set, but the project is still updated.
        var project = await projectDocumentStore.GetAsync(context.ProjectId.Value, cancellationToken);
        
        ((GitPersistenceSettings)project.PersistenceSettings).ConversionState?.SetRunbooksAreInGitToTrue();

        await projectDocumentStore.Update(project, cancellationToken);
    }
}
