/*
 * Startup task that, when the pre-clone toggle is on, clones the Git repositories of projects
 * deployed within a recent time window. Initialize runs CloneRecentlyUsedRepositories through a
 * system-scoped unit-of-work executor, which supplies the deployment store, the project store and
 * the repository factory. Deployments newer than the cutoff yield distinct project ids, and the
 * Git persistence settings of those projects are collected. Each repository is then fetched or
 * created and cloned in turn.
 */
using System.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Properties;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Persistence.Git;

public class GitRepositoryInitializer : IGitRepositoryInitializer
{
    /// <summary>
    /// Window in hours, read once when the type loads from OCTOPUS__Git__PreFetchActiveHours. When
    /// TryGet yields null, the window is 6.
    /// </summary>
    public static readonly int HoursSinceDeployment = EnvironmentVariables.TryGet<int>("OCTOPUS__Git__PreFetchActiveHours") ?? 6;
    private readonly ISystemScopedUnitOfWorkExecutorProvider runWithDatabaseAccess;
    private readonly GitRepositoryPreCloneFeatureToggle gitRepositoryPreCloneFeatureToggle;
    private readonly IClock clock;
    private readonly ILogger systemLog;

    public GitRepositoryInitializer(
        ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
        GitRepositoryPreCloneFeatureToggle gitRepositoryPreCloneFeatureToggle,
        IClock clock,
        ILogger systemLog
    )
    {
        runWithDatabaseAccess = systemScopedUnitOfWorkExecutorProvider;
        this.gitRepositoryPreCloneFeatureToggle = gitRepositoryPreCloneFeatureToggle;
        this.clock = clock;
        this.systemLog = systemLog;
    }

    public async Task Initialize(CancellationToken cancellationToken)
    {
        // The tracing activity covers the whole run, including the early return when the toggle is
        // off.
        using var activity = ActivitySources.Default.StartActivity(nameof(GitRepositoryInitializer) + "." + nameof(Initialize), ActivityKind.Internal);
        if (!gitRepositoryPreCloneFeatureToggle.IsEnabled) return;

        // This startup task pre-pulls Git repositories only for the projects which have been used recently (eg deployments)
        await runWithDatabaseAccess.GetExecutor()
            .Execute<
                IDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>,
                IDocumentStore<Project, string>,
                Octopus.Core.Git.Repositories.IGitRepositoryFactory>(CloneRecentlyUsedRepositories, cancellationToken);
    }

    /// <summary>
    /// Builds the list of repositories for recently used project Git settings
    /// Git settings used in recent deployments (which in turn gives us recent projects)
    /// </summary>
    private async Task<List<GitPersistenceSettings>> RecentlyDeployedProjectGitSettings(
        IDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentHistoryStore,
        IDocumentStore<Project, string> projectStore,
        CancellationToken cancellationToken)
    {
        // The cutoff is the current time minus the window. At 12:00 UTC with the default 6 hours,
        // deployments created at or after 06:00 count. Distinct keeps one id per project, however
        // many deployments that project had.
        var projectIds = await deploymentHistoryStore.Query()
            .Where(d => d.Created >= clock.GetUtcTime().AddHours(-HoursSinceDeployment))
            .Select(p => p.ProjectId)
            .Distinct()
            .ToArrayAsync(cancellationToken);

        // Projects may be deleted but have historic deployments
        if (!projectIds.Any()) return new List<GitPersistenceSettings>();

        // Loads the full project documents for those ids; only their persistence settings are used
        // below.
        var gitProjectSettings = await projectStore.Query()
            .FilterByIds(projectIds)
            .ToListAsync(cancellationToken);

        // OfType keeps only Git-persisted projects, so projects stored in the database are never
        // cloned.
        return gitProjectSettings
            .Select(s => s.PersistenceSettings)
            .OfType<GitPersistenceSettings>()
            .ToList();
    }

    private async Task CloneRecentlyUsedRepositories(
        IDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentHistoryStore,
        IDocumentStore<Project, string> projectStore,
        Octopus.Core.Git.Repositories.IGitRepositoryFactory gitRepositoryFactory,
        CancellationToken ct)
    {
        // This startup task has the side effect of initializing and populating Git repo checkout folders
        var gitPersistenceSettings = await RecentlyDeployedProjectGitSettings(deploymentHistoryStore, projectStore, ct);
        await CloneRepositories(gitPersistenceSettings, gitRepositoryFactory, ct);
    }

    private async Task CloneRepositories(
        List<GitPersistenceSettings> gitPersistenceSettings,
        Octopus.Core.Git.Repositories.IGitRepositoryFactory gitRepositoryFactory,
        CancellationToken cancellationToken)
    {
        // The list is empty when there are no recent deployments, no matching projects or no Git
        // projects; that case is logged and skipped.
        if (!gitPersistenceSettings.Any())
        {
            systemLog.Information("No recently used Git repositories found to pre-clone");
            return;
        }

        systemLog.Information("Ensuring the git repository from {Count} recently used projects are cloned", gitPersistenceSettings.Count);
        foreach (var settings in gitPersistenceSettings)
        {
            // Only GitException is caught, and per repository, so one failed clone is logged and
            // the loop moves on. Any other exception ends the whole run.
            try
            {
                var gitRepository = await gitRepositoryFactory.GetOrCreate(settings, cancellationToken);
                // Each clone is awaited before the next repository starts, so repositories are
                // processed one after another.
                await gitRepository.CloneRepository(cancellationToken);
            }
            catch (Octopus.Git.GitException ex)
            {
                systemLog.Warning("Unable to clone repository: {ExceptionMessage}", ex.Message);
            }
        }
    }
}
