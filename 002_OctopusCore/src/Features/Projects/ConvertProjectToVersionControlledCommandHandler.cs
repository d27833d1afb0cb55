/*
 * Moves a database-stored project onto version control. It loads the project, checks it may be
 * converted, and switches it to Git persistence settings in memory. It then picks or creates the
 * initial branch and initialises a Git transaction at that branch. Only after that succeeds does
 * it save the remaining project fields. The commit message is placed in the shared transaction
 * metadata before the transaction starts, so the initial commit uses it.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Settings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Core.Git.Schema.Exceptions;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;
using Serilog;

namespace Octopus.Core.Features.Projects;

class ConvertProjectToVersionControlledCommandHandler : IHandleCommand<ConvertProjectToVersionControlledCommand, ConvertProjectToVersionControlledResponse>
{
    readonly IDocumentStore<Project, string> projects;
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
    readonly IGitPersistenceSettingsValidator gitPersistenceSettingsValidator;
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IGitTransactionMetadata gitTransactionMetadata;
    readonly IGitTransactionFactory gitTransactionFactory;
    readonly ILogger logger;

    public ConvertProjectToVersionControlledCommandHandler(IDocumentStore<Project, string> projects,
        IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
        IGitPersistenceSettingsValidator gitPersistenceSettingsValidator,
        IGitRepositoryFactory gitRepositoryFactory, IGitTransactionMetadata gitTransactionMetadata,
        IGitTransactionFactory gitTransactionFactory,
        ILogger logger)
    {
        this.projects = projects;
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.projectVariablesDocumentStore = projectVariablesDocumentStore;
        this.gitPersistenceSettingsValidator = gitPersistenceSettingsValidator;
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.gitTransactionFactory = gitTransactionFactory;
        this.logger = logger;
        this.gitTransactionMetadata = gitTransactionMetadata;
    }

    public async Task<ConvertProjectToVersionControlledResponse> Handle(ConvertProjectToVersionControlledCommand command, CancellationToken cancellationToken)
    {
        // The project is loaded first because both validation and conversion need it.
        var project = await projects.GetAsync(command.ProjectId.Value, cancellationToken);

        // Validation runs before any change to the project, so a rejected conversion leaves
        // nothing changed.
        gitPersistenceSettingsValidator.AssertCanConvertProjectToGit(project, command.VersionControlSettings);

        // Must come before BeginOrAdoptExisting, because the transaction reads its commit message
        // from this shared metadata.
        gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);

        var persistenceSettings = command.VersionControlSettings.ToGitPersistenceSettings();

        // This changes only the in-memory project. It is saved by projects.Update, which runs only
        // if Git initialisation succeeds.
        project.ConvertToVersionControlled(persistenceSettings);

        // Yields either the configured default branch or the requested initial branch, created if
        // it is missing.
        var initialBranch = await GetOrCreateBranch(command, cancellationToken);

        // Pairs the project ID with the chosen branch to build the path that the Git transaction
        // is scoped to.
        var projectPath = (ProjectPathWithGitRef) (command.ProjectId, initialBranch).ToProjectPath();

        // The current deployment process and variables are read from the database stores under IDs
        // derived from the project ID.
        var currentProcess = await deploymentProcessDocumentStore.GetAsync(DeploymentProcessDatabaseId.DeriveFromProjectId(command.ProjectId), cancellationToken);
        var currentVariables = await projectVariablesDocumentStore.GetAsync(VariableSetDatabaseId.DeriveFromProjectId(command.ProjectId), cancellationToken);
        // True only when the process has no elements and the variable set is empty. For example,
        // no steps and zero variables gives true, while one variable gives false.
        var hasNoExistingContent = !currentProcess.GetOrderedProcessElements().Any() && !currentVariables.Variables.Any();
        // Either joins a transaction already open for this path or starts a new one, then
        // initialises the repository content.
        try
        {
            await gitTransactionFactory.BeginOrAdoptExisting(projectPath)
                .Initialize(hasNoExistingContent, cancellationToken);
        }
        catch (GitSchemaMigrationException gsme) when (gsme.InnerException is DomainValidationException dve)
        {
            // A schema migration failure caused by a domain validation error is surfaced as that
            // validation error. Other migration failures propagate unchanged.
            throw dve;
        }

        // This updates version controlled project fields that were not part of the above project repository persistence
        await projects.Update(project, cancellationToken);

        return new();
    }

    /// <summary>
    /// Picks the branch for the initial commit. It returns the default branch when no name is
    /// given, otherwise the branch with a matching short name, or a newly created branch.
    /// </summary>
    async Task<GitBranch> GetOrCreateBranch(ConvertProjectToVersionControlledCommand command, CancellationToken cancellationToken)
    {
        // A null or empty name skips the repository entirely and uses the default branch from the
        // command's settings.
        if (string.IsNullOrEmpty(command.InitialCommitBranchName))
            return command.VersionControlSettings.DefaultBranch;

        // The repository is obtained only when a specific branch name has been requested.
        var gitRepository = await gitRepositoryFactory.GetOrCreate(command.ProjectId, cancellationToken);
        var branches = await gitRepository.ListBranches(cancellationToken);

        // Matching uses short names, so a requested "feature/x" matches the branch whose short
        // name is "feature/x". The first match is used.
        var existingBranch = branches
            .FirstOrDefault(b => b.ToShortName() == command.InitialCommitBranchName);

        if (existingBranch is not null)
            return existingBranch;

        logger.Information("Initial commit branch ({InitialCommitBranch}) was specified but it does not exist, creating it now", command.InitialCommitBranchName);
        // A missing branch is created from the default branch and returned, so the initial commit
        // always has a branch to target.
        return await gitRepository.CreateBranch(command.InitialCommitBranchName, command.VersionControlSettings.DefaultBranch, cancellationToken);
    }
}
