/*
 * Gathers what a client needs to set up ephemeral environments for one project: the project's Git
 * runbook details, the parent environments, the runbooks and the caller's permissions. Handle
 * loads the project, checks permissions against placeholder documents, and then throws if the
 * project already has an ephemeral-environment channel. Environment and runbook lists are queried
 * only when the matching view permission is granted, and are empty otherwise. Runbooks are read
 * from the default Git branch when the project keeps runbooks in Git, and from the document store
 * otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class GetEphemeralEnvironmentsOnboardingDataBffRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Channel, string> channelStore,
        IReadOnlyDocumentStore<Model.Environments.ParentDeploymentEnvironment, string> parentEnvironmentStore,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
        IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery,
        IAccessChecker<Project> projectAccessChecker,
        IAccessChecker<Channel> channelAccessChecker,
        IAccessChecker<Model.Environments.ParentDeploymentEnvironment> parentEnvironmentAccessChecker,
        IAccessChecker<Runbook> runbookAccessChecker)
    : IHandleRequest<GetEphemeralEnvironmentsOnboardingDataBffRequest, GetEphemeralEnvironmentsOnboardingDataBffResponse>
{
    public async Task<GetEphemeralEnvironmentsOnboardingDataBffResponse> Handle(
        GetEphemeralEnvironmentsOnboardingDataBffRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        var permissions = EvaluatePermissions(project);
        // Throws a DomainException for an already configured project, so no environment or runbook
        // queries run for it.
        await EnsureEphemeralEnvironmentsAreNotAlreadyConfigured(project, cancellationToken);

        var onboardingEnvironments = permissions.ViewEnvironments
            ? await GetParentEnvironments(project, cancellationToken)
            : Array.Empty<EphemeralEnvironmentsOnboardingEnvironment>();

        var runbooks = permissions.ViewRunbooks
            ? await GetRunbooks(project, cancellationToken)
            : Array.Empty<EphemeralEnvironmentsOnboardingRunbook>();

        return new GetEphemeralEnvironmentsOnboardingDataBffResponse(
            new EphemeralEnvironmentsOnboardingProjectDetails(
                IsGitRunbookProject(project, out var defaultBranch, out var defaultBranchIsProtected),
                defaultBranch?.Value,
                defaultBranchIsProtected
            ),
            onboardingEnvironments,
            runbooks,
            permissions
        );
    }

    private async Task EnsureEphemeralEnvironmentsAreNotAlreadyConfigured(Project project, CancellationToken cancellationToken)
    {
        // Only existence matters, so AnyAsync answers true as soon as one EphemeralEnvironment
        // channel for this project matches.
        var hasEphemeralEnvironmentsChannel = await channelStore.Query()
            .Where(c => c.ProjectId == project.Id.ToProjectId() && c.Type == ChannelType.EphemeralEnvironment)
            .AnyAsync(cancellationToken);

        if (hasEphemeralEnvironmentsChannel)
            throw new DomainException($"Project {project.Name} is already configured for ephemeral environments.");
    }

    private async Task<IReadOnlyList<EphemeralEnvironmentsOnboardingEnvironment>> GetParentEnvironments(
        Project project,
        CancellationToken cancellationToken
    )
    {
        // Sorting by SortOrder happens in the store query, and the mapping to onboarding records
        // runs in memory after ToListAsync.
        return (await parentEnvironmentStore.Query()
            .OrderBy(env => env.SortOrder)
            .ToListAsync(cancellationToken))
            .Select(env => new EphemeralEnvironmentsOnboardingEnvironment(env.Id.ToDeploymentEnvironmentId(), env.Name))
            .ToList();
    }


    private async Task<IReadOnlyList<EphemeralEnvironmentsOnboardingRunbook>> GetRunbooks(
        Project project,
        CancellationToken cancellationToken)
    {
        List<Runbook> runbooks;

        // On the Git path, runbooks come from the project's default branch and are sorted by name
        // in memory after the query returns.
        if (IsGitRunbookProject(project, out var defaultBranch, out _))
        {
            runbooks = (await runbookGitDocumentQuery.QueryAsync(project.Id.ToProjectId(), defaultBranch, cancellationToken))
                .OrderBy(rb => rb.Name).ToList();
        }
        else
        {
            // On the database path, the project filter, the published-snapshot filter and the name
            // ordering all run in the store query.
            runbooks = await runbookStore.Query()
                .Where(rb => rb.ProjectId.Value == project.Id
                             // Only deployable runbooks should appear in the selector.
                             && rb.PublishedRunbookSnapshotId != null)
                .OrderBy(rb => rb.Name)
                .ToListAsync(cancellationToken);
        }

        // Both paths convert each runbook identifier through its legacy string form into the
        // runbook ID used by the response.
        return runbooks
            .Select(rb => new EphemeralEnvironmentsOnboardingRunbook(rb.Id.ToLegacyStringId().ToRunbookId(), rb.Name))
            .ToList();
    }

    /// <summary>
    /// Returns true only when the project is Git-persisted and its conversion state says runbooks
    /// are in Git. The NotNullWhen attributes let callers use defaultBranch without a null check
    /// after a true result. For example, a Git project whose runbooks are not converted returns
    /// false, with both outputs null.
    /// </summary>
    private static bool IsGitRunbookProject(Project project,
        [NotNullWhen(true)] out CalvaDor.MessageContracts.Git.GitBranch? defaultBranch,
        [NotNullWhen(true)] out bool? defaultBranchIsProtected)
    {
        if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true } gitPersistenceSettings)
        {
            defaultBranch = gitPersistenceSettings.DefaultBranch;
            defaultBranchIsProtected = gitPersistenceSettings.IsProtectedBranch(defaultBranch);
            return true;
        }

        defaultBranch = null;
        defaultBranchIsProtected = null;
        return false;
    }


    private EphemeralEnvironmentsOnboardingPermissions EvaluatePermissions(Project project)
    {
        // The access checkers take a document instance, so placeholder documents with "temp"
        // values in the project's space let create and view rights be asked before any real
        // document exists.
        var tempEnv = new Model.Environments.ParentDeploymentEnvironment(
            project.SpaceId,
            "temp".ToDeploymentEnvironmentId(),
            "temp",
            "temp",
            null
        );

        // View rights for parent environments come back per partition. Only specific-space
        // partitions for the project's space are kept, and the first of them decides. If none
        // match, viewing is reported as not allowed.
        var viewEnvironmentsPartitions = parentEnvironmentAccessChecker.CanViewDocumentType()
            .Where(sp => sp.Partition is ISpecificSpacePartition s && s.SpaceId == project.SpaceId);
        var canCreateEnvironments = parentEnvironmentAccessChecker.CanCreate(tempEnv).IsAllowed;
        // viewEnvironmentsPartitions is a deferred LINQ query, so Any and First each enumerate it.
        var canViewEnvironments = viewEnvironmentsPartitions.Any() && viewEnvironmentsPartitions.First().Result.IsAllowed;

        // The placeholder channel has type EphemeralEnvironment and this project's ID, so the
        // check asks about creating that kind of channel in this project.
        var tempChannel = new Channel(
            project.SpaceId,
            "temp".ToChannelId(),
            "temp", "temp", null, false, null, ChannelType.EphemeralEnvironment)
        { ProjectId = project.Id.ToProjectId() };

        var canCreateChannel = channelAccessChecker.CanCreate(tempChannel).IsAllowed;
        var canUpdateProject = projectAccessChecker.CanUpdate(project).IsAllowed;

        // The placeholder runbook belongs to this project, covers all environments and is
        // untenanted. The view and create checks below both run against it.
        var tempRunbook = new Runbook(
            new RunbookDatabaseId("temp"),
            project.SpaceId,
            project.Id.ToProjectId(),
            "temp",
            "temp",
            RunbookEnvironmentScope.All,
            TenantedDeploymentMode.Untenanted,
            GuidedFailureMode.Off
        );
        var canViewRunbook = runbookAccessChecker.CanView(tempRunbook).IsAllowed;
        var canCreateRunbook = runbookAccessChecker.CanCreate(tempRunbook).IsAllowed;

        // Arguments are positional and must stay in the record's constructor order, or permissions
        // would be swapped silently.
        return new EphemeralEnvironmentsOnboardingPermissions(
            canCreateEnvironments,
            canViewEnvironments,
            canCreateChannel,
            canUpdateProject,
            canViewRunbook,
            canCreateRunbook
        );
    }
}
