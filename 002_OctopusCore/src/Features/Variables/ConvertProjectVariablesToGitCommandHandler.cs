/*
 * Moves a project's variables out of database storage, keeping one share in the database and
 * writing the other to a branch's variable set in Git. The handler loads the project, runs the
 * converter's check, optionally creates the target branch from the project's default branch, then
 * splits the stored variables with the converter. It rewrites the database document with the first
 * share, then adds or fills the branch's Git document with the second. It refuses a branch that
 * already holds Git variables, and finishes by setting the project's conversion state to say
 * variables are in Git.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Variables;

internal class ConvertProjectVariablesToGitCommandHandler : IHandleCommand<ConvertProjectVariablesToGitCommand,
        ConvertProjectVariablesToGitResponse>
{
    private readonly IDocumentStore<Project, string> projectStore;
    /// <summary>
    /// One store serves both the database variable set and the per-branch Git variable sets; the
    /// kind of key passed, VariableSetDatabaseId or VariableSetGitId, picks which one is read or
    /// written.
    /// </summary>
    private readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore;
    private readonly IProjectVariablesConverter projectVariablesConverter;
    private readonly IGitTransactionMetadata gitTransactionMetadata;
    private readonly IMediator mediator;

    public ConvertProjectVariablesToGitCommandHandler(IDocumentStore<Project, string> projectStore,
        IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore,
        IProjectVariablesConverter projectVariablesConverter, 
        IGitTransactionMetadata gitTransactionMetadata, 
        IMediator mediator)
    {
        this.projectStore = projectStore;
        this.projectVariablesStore = projectVariablesStore;
        this.projectVariablesConverter = projectVariablesConverter;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.mediator = mediator;
    }

    public async Task<ConvertProjectVariablesToGitResponse> Handle(ConvertProjectVariablesToGitCommand command, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
        projectVariablesConverter.AssertCanConvertProjectVariablesToGit(project);
        
        // The branch is created before any variables are written to it.
        if (command.CreateBranch)
            await CreateNewBranchFromDefault(command.SpaceId, project, command.Branch, cancellationToken);

        var existingVariables =
            await projectVariablesStore.GetAsync(VariableSetDatabaseId.DeriveFromProjectId(command.ProjectId), cancellationToken);
        
        // The first collection is what remains in the database and the second is what moves to
        // Git; the summary handler counts the first as sensitive and the second as text variables.
        var (newDatabaseProjectVariables, newGitProjectVariables) = projectVariablesConverter.Convert(existingVariables.Variables);

        existingVariables.ReplaceAllVariables(newDatabaseProjectVariables);
        // Variable writes go through WithoutAuditing, unlike the project update at the end.
        await projectVariablesStore.WithoutAuditing().Update(existingVariables, cancellationToken);

        // Set before the Git-keyed writes that follow.
        gitTransactionMetadata.SetCommitMessage(command.CommitMessage);

        var projectVariablesGitIdForTheBranch = new VariableSetGitId(command.ProjectId, command.Branch);
        var existingGitVariablesForTheBranch = await projectVariablesStore.GetOrNullAsync(projectVariablesGitIdForTheBranch, cancellationToken);
        
        // A branch document that exists but is empty is accepted; only one that already holds
        // variables blocks the conversion, so converted variables are never merged into existing
        // Git ones.
        if (existingGitVariablesForTheBranch != null && existingGitVariablesForTheBranch.Variables.Count != 0)
            throw new DomainException("Unable to convert project variables to Git as there are already variables in Git. Please check that the variables have not already been converted.");

        // No document yet for the branch, so one is created for the project's space, project and
        // branch and then filled; otherwise the existing, necessarily empty, document is reused.
        if (existingGitVariablesForTheBranch == null)
        {
            var newProjectVariablesInGitForTheBranch =
                ProjectVariables.CreateForGit(project.SpaceId, project.Id.ToProjectId(), command.Branch);
            newProjectVariablesInGitForTheBranch.ReplaceAllVariables(newGitProjectVariables);

            await projectVariablesStore.WithoutAuditing().Add(newProjectVariablesInGitForTheBranch, cancellationToken);
        }
        else
        {
            existingGitVariablesForTheBranch.ReplaceAllVariables(newGitProjectVariables);
            await projectVariablesStore.WithoutAuditing().Update(existingGitVariablesForTheBranch, cancellationToken);
        }

        (project.PersistenceSettings as GitPersistenceSettings)!.ConversionState.SetVariablesAreInGitToTrue();
        // Saves the conversion flag set just above; this update does not go through
        // WithoutAuditing.
        await projectStore.Update(project, cancellationToken);

        return new ConvertProjectVariablesToGitResponse();
    }

    /// <summary>
    /// Asks the mediator to create the new branch off the project's default branch; the hard cast
    /// throws if the project's persistence settings are not GitPersistenceSettings.
    /// </summary>
    private async Task CreateNewBranchFromDefault(SpaceId spaceId, Project project, GitBranch newBranch, CancellationToken cancellationToken)
    {
        var defaultBranch = ((GitPersistenceSettings)project.PersistenceSettings).DefaultBranch;
        var createNewBranchCommand = new CreateBranchCommandV2(spaceId, project.Id.ToProjectId(), newBranch.Value, defaultBranch);
        await mediator.Do(createNewBranchCommand, cancellationToken);
    }
}
