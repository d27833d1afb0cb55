/*
 * Imports a project's text variables from the database into Git. LoadFromDatabase fetches the live
 * database variable set. Execute splits those variables into a part that goes to Git and a part
 * that stays in the database, keeps the database part in a field, marks the project as having
 * variables in Git, and returns a new Git variable set. RemoveFromDatabase then writes only the
 * kept part back. When OCL already exists, OnExecuteWithExistingOcl just sets the project flag.
 * The field links Execute and RemoveFromDatabase, so they must run on the same instance, with
 * Execute first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.Core.Extensions;
using Octopus.Core.Git.Schema.Steps;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.Ocl.Documents;
using Octopus.Variables;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Git.Schema.Migrations;

public class Migration0005ImportTextVariables : ImportSingleStep<ProjectVariables, VariableSetIdentifier>
{
    private readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
    private readonly IDocumentStore<Project, string> projectDocumentStore;
    private readonly IProjectVariablesConverter projectVariablesConverter;
    /// <summary>
    /// Stays null until Execute runs; RemoveFromDatabase uses null to tell that no split happened.
    /// </summary>
    private ReadOnlyVariableCollection? remainingDatabaseVariables;

    public Migration0005ImportTextVariables(IIndex<string, IDocumentStore<ProjectVariables, VariableSetIdentifier>> projectVariablesDocumentStore, IDocumentStore<Project, string> projectDocumentStore, IProjectVariablesConverter projectVariablesConverter, IGitOclDocumentService documentService, ILogger logger)
        : base(projectVariablesDocumentStore, documentService, logger)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.projectVariablesConverter = projectVariablesConverter;
        // Only the store registered under "Database" is used for direct reads and writes, wrapped
        // to run as the system; the base still receives the whole index.
        this.projectVariablesDocumentStore = projectVariablesDocumentStore["Database"].AsSystemRunner();
    }

    protected override async Task<ProjectVariables> LoadFromDatabase(ProjectId projectId, CancellationToken cancellationToken)
    {
        // Frozen variable sets are excluded, so only the live set owned by this project is picked.
        var databaseProjectVariables = await projectVariablesDocumentStore.AsSystemRunner().Query().Where(d => d.OwnerId == projectId.Value && !d.IsFrozen)
            .FirstOrDefaultAsync(cancellationToken);
        // Having no live variable set stops the migration with EntityNotFoundException rather than
        // importing an empty set.
        if (databaseProjectVariables is null)
            throw new EntityNotFoundException($"Could not find {typeof(ProjectVariables)} for {projectId}");
        return databaseProjectVariables;
    }

    protected override async Task<ProjectVariables> Execute(MigrationContext context, ProjectVariables databaseProjectVariables, CancellationToken cancellationToken)
    {
        // The converter returns a pair: the first part stays in the database, and the second part
        // becomes the Git variables.
        var (databaseVariables, gitVariableCollection) = projectVariablesConverter.Convert(databaseProjectVariables.Variables);
        remainingDatabaseVariables = databaseVariables;

        // The project's conversion state is saved here, before the Git variable set is handed back
        // to the caller.
        var project = await projectDocumentStore.GetAsync(context.ProjectId.Value, cancellationToken);
        ((GitPersistenceSettings)project.PersistenceSettings).ConversionState.SetVariablesAreInGitToTrue();
        await projectDocumentStore.Update(project, cancellationToken);

        // The new set keeps the original space and project and is tied to the migration's Git ref,
        // and its contents are replaced wholesale by the Git part.
        var gitProjectVariables = ProjectVariables.CreateForGit(databaseProjectVariables.SpaceId, databaseProjectVariables.ProjectId, context.GitRef);
        gitProjectVariables.ReplaceAllVariables(gitVariableCollection);

        return gitProjectVariables;
    }

    protected override async Task OnExecuteWithExistingOcl(MigrationContext context, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(context.ProjectId.Value, cancellationToken);
        ((GitPersistenceSettings)project.PersistenceSettings).ConversionState.SetVariablesAreInGitToTrue();
        await projectDocumentStore.Update(project, cancellationToken);
    }

    protected override async Task RemoveFromDatabase(ProjectVariables projectVariables, CancellationToken cancellationToken)
    {
        // remainingDatabaseVariables will be populated when Execute is called before RemoveFromDatabase when performing a migration where we create OCL from database records.
        // If an OCL file already existed in git prior to the migration then RemoveFromDatabase will be called without Execute and in that case we
        // should not modify the project variable set as it is being deleted by the migration while processing the aggregate.
        if (remainingDatabaseVariables != null)
        {
            projectVariables.ReplaceAllVariables(remainingDatabaseVariables);
            // This update is written without an audit entry.
            await projectVariablesDocumentStore.WithoutAuditing().Update(projectVariables, cancellationToken);
        }
    }
}
