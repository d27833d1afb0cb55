/*
 * Creates a new project template in the Git-backed platform hub store. After the feature-toggle
 * and license checks, the handler resolves the requested ref and gathers the slugs already present
 * there to derive a unique slug. It then writes the template document plus empty parameter set,
 * deployment process and variable set documents. The branch is validated before the Git
 * transaction is begun or adopted, so a bad ref fails before any file change is staged. Every
 * lookup shares the single platformHubConnectionId field, and the stored template is read back and
 * mapped to the response resource.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates;

public class CreateProjectTemplateCommandHandler : IHandleCommand<CreateProjectTemplateCommand, CreateProjectTemplateResponse>
{
    /// <summary>
    /// Every ref resolution and slug query in this handler goes through this one connection id,
    /// built once per handler instance instead of on each call as the other handlers in this
    /// feature do.
    /// </summary>
    readonly PlatformHubConnectionId platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
    readonly IGitRefResolver gitReferenceResolver;
    readonly IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateQuery;
    readonly ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator;
    readonly IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
    readonly IDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> projectTemplateVariableSetDocumentStore;
    readonly IDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore;
    readonly IDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    readonly IGitTransactionMetadata gitTransactionMetadata;
    readonly IGitTransactionFactory gitTransactionFactory;
    readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public CreateProjectTemplateCommandHandler(
        IGitRefResolver gitReferenceResolver,
        IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateQuery,
        ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator,
        IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
        IDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> projectTemplateVariableSetDocumentStore,
        IDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore,
        IDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore,
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        IGitTransactionMetadata gitTransactionMetadata,
        IGitTransactionFactory gitTransactionFactory,
        IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
        IGitRepositoryFactory gitRepositoryFactory,
        ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.gitReferenceResolver = gitReferenceResolver;
        this.projectTemplateQuery = projectTemplateQuery;
        this.projectTemplateResourceCreator = projectTemplateResourceCreator;
        this.projectTemplateDocumentStore = projectTemplateDocumentStore;
        this.projectTemplateVariableSetDocumentStore = projectTemplateVariableSetDocumentStore;
        this.projectTemplateParameterSetDocumentStore = projectTemplateParameterSetDocumentStore;
        this.projectTemplateDeploymentProcessDocumentStore = projectTemplateDeploymentProcessDocumentStore;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.gitTransactionFactory = gitTransactionFactory;
        this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<CreateProjectTemplateResponse> Handle(CreateProjectTemplateCommand command, CancellationToken cancellationToken)
    {
        // A disabled feature surfaces as EntityNotFoundException, so callers see the same outcome
        // as for a missing resource; the license check runs only once the toggle passes.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var gitReference = await ResolveGitReference(command.GitRef, cancellationToken);

        // The commit message is set only when a description is supplied, and before any document
        // is written or the transaction is begun; a null description leaves the transaction
        // metadata untouched.
        if (command.ChangeDescription != null)
        {
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
        }

        // The slug set must come from the same resolved ref the template will be written to,
        // because it decides which generated slugs count as already taken.
        var existingProjectTemplateSlugs = await LoadExistingProjectTemplateSlugs(gitReference, cancellationToken);

        var projectTemplate = await SaveProjectTemplate(command, gitReference, existingProjectTemplateSlugs, cancellationToken);

        // The resource is built from the template read back from the store at the end of
        // SaveProjectTemplate, not from the object constructed there.
        return new CreateProjectTemplateResponse(projectTemplateResourceCreator.Create(projectTemplate));
    }

    async Task<GitRef> ResolveGitReference(GitUnknownRef gitRef, CancellationToken cancellationToken)
    {
        var resolvedGitRef = await gitReferenceResolver.Resolve(platformHubConnectionId, gitRef, cancellationToken);

        // A null result from the resolver becomes a DomainException, so nothing later in Handle
        // runs without a concrete GitRef and no transaction is started.
        if (resolvedGitRef is null)
        {
            throw new DomainException("Cannot add a project template without a Git reference");
        }

        return resolvedGitRef;
    }

    async Task<HashSet<string>> LoadExistingProjectTemplateSlugs(GitRef gitReference, CancellationToken cancellationToken)
    {
        // Slugs are collected into a HashSet, so duplicates collapse and membership checks are
        // cheap; a ref with no templates yields an empty set.
        return (await projectTemplateQuery.QueryAsync(platformHubConnectionId, gitReference, cancellationToken))
            .Select(pt => pt.Slug)
            .ToHashSet();
    }

    async Task<ProjectTemplate> SaveProjectTemplate(
        CreateProjectTemplateCommand command,
        GitRef gitReference,
        HashSet<string> existingProjectTemplateSlugs,
        CancellationToken cancellationToken)
    {
        // The set's Contains method is passed as a delegate, so SlugGenerator can test candidate
        // slugs against those already on the ref; the result becomes the ProjectTemplateSlug that
        // keys the repository path, the identifier and every child document.
        var slug = SlugGenerator.GenerateSlug(command.Name, existingProjectTemplateSlugs.Contains, 210).ToProjectTemplateSlug();

        // Resolve the target branch before creating/adopting the transaction. Admins can pass any
        // branch name in gitRef and trigger transaction creation, so we need to validate the branch
        // exists before creating any file change in the transaction — otherwise even if we throw later,
        // the transaction is registered in memory and subject to commit logic at the end of the request.
        var branch = await GetOrCreateBranch(gitReference, cancellationToken);
        // The path pairs the new slug with the resolved branch, not with the ref originally passed
        // in.
        var pathToRepository = new ProjectTemplatePathWithGitRef(slug, branch);

        // Initialize runs with newProject: true only after GetOrCreateBranch has returned, so an
        // unknown branch has already thrown before this transaction exists.
        await gitTransactionFactory.BeginOrAdoptExisting(pathToRepository).Initialize(newProject: true, cancellationToken);

        // The identifier uses the resolved branch, so a ref such as a default-branch reference is
        // stored under the concrete branch it resolved to.
        var id = new ProjectTemplateIdentifier(branch, slug);

        var projectTemplate = new ProjectTemplate(id, command.Name, slug, command.Description);

        // A null icon skips ChangeIcon entirely, and the template keeps whatever icon state its
        // constructor gives it.
        if (command.Icon is not null)
        {
            projectTemplate.ChangeIcon(command.Icon.Id, command.Icon.Color);
        }

        // The template document is added before its child documents, and all of these adds come
        // after the transaction was initialized above.
        await projectTemplateDocumentStore.Add(projectTemplate, cancellationToken);

        await CreateEmptyProjectTemplateFiles(slug, branch, cancellationToken);

        // Reading back by Id returns the stored form of the template, which is what Handle maps
        // into the response.
        return await projectTemplateDocumentStore.GetAsync(projectTemplate.Id, cancellationToken);
    }

    /// <summary>
    /// Resolve a GitRef to a GitBranch. If the ref is already a branch (e.g. git-ref-main), return it
    /// directly. Otherwise (e.g. defaultbranch resolved to "refs/heads/main"), look up the branch by name.
    /// Throws DomainException if the branch doesn't exist, before any file changes are staged.
    /// </summary>
    async Task<GitBranch> GetOrCreateBranch(GitRef gitRef, CancellationToken cancellationToken)
    {
        // A ref that is already a branch is returned as it is, with no repository access and no
        // branch listing.
        if (gitRef is GitBranch branch)
        {
            return branch;
        }

        // Otherwise the branch list comes from the repository built from the platform hub
        // connection's persistence settings; FirstOrDefault takes the first branch in listing
        // order if more than one matches.
        var persistenceSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
        var repository = await gitRepositoryFactory.GetOrCreate(persistenceSettings, cancellationToken);
        var branches = await repository.ListBranches(cancellationToken);
        // The match is on the branch short name or the full ref, so a ref value given as "main" or
        // "refs/heads/main" matches a branch whose short name is "main".
        var resolvedBranch = branches.FirstOrDefault(b => b.ToShortName() == gitRef.Value || b.Value == gitRef.Value);

        if (resolvedBranch is not null)
        {
            return resolvedBranch;
        }

        // A missing match throws here, before SaveProjectTemplate begins the transaction, so for
        // example an unknown name 'feature/x' leaves nothing staged.
        throw new DomainException($"Cannot use '{gitRef.Value}' as a branch for project templates. Please use a valid branch name.");
    }

    async Task CreateEmptyProjectTemplateFiles(
        ProjectTemplateSlug templateSlug,
        GitRef gitReference,
        CancellationToken cancellationToken)
    {
        // Each of the three child documents is keyed by the same slug and branch as the template
        // and is created empty: the parameter set and the deployment process get empty lists, and
        // the variable set gets a fresh VariableCollection. The parameter set and variable set
        // constructors take the slug read back from their identifiers instead of templateSlug
        // directly.
        var parameterSetId = new ProjectTemplateParameterSetIdentifier(templateSlug, gitReference);
        var parameterSet = new ProjectTemplateParameterSet(parameterSetId.ProjectTemplateSlug, gitReference, []);
        await projectTemplateParameterSetDocumentStore.Add(parameterSet, cancellationToken);

        var deploymentProcessId = new ProjectTemplateDeploymentProcessIdentifier(templateSlug, gitReference);
        var deploymentProcess = new ProjectTemplateDeploymentProcess(deploymentProcessId, []);
        await projectTemplateDeploymentProcessDocumentStore.Add(deploymentProcess, cancellationToken);

        var variableSetId = new ProjectTemplateVariableSetGitId(templateSlug, gitReference);
        var variableSet = new ProjectTemplateVariableSet(variableSetId.ProjectTemplateSlug, variableSetId, new VariableCollection(), 0);
        await projectTemplateVariableSetDocumentStore.Add(variableSet, cancellationToken);
    }
}
