/*
 * Deprovisions an ephemeral environment for a set of projects and returns the runbook runs it
 * starts. Each project's provisioning status is checked first, and any project in an unexpected
 * state aborts the call before anything changes. A deprovisioning runbook identifier is then
 * resolved for every provisioned project, from the database or from Git, before any project state
 * is touched. Runs are started per project, and each outcome is recorded on the in-memory
 * environment. The environment is saved once at the end.
 */
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Git;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Octopus.Time;
using Machine = Octopus.Core.Model.Machines.Machine;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class DeprovisionEphemeralEnvironmentForProjectService
{
    /// <summary>
    /// The only writable store here; the other stores are read only to look up runbooks, runs and
    /// snapshots.
    /// </summary>
    readonly IDocumentStore<EphemeralDeploymentEnvironment, string> environmentStore;
    readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
    readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
    readonly IRunGitRunbookService runGitRunbookService;
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
    readonly IRunbookRunCreator runbookRunCreator;
    readonly IClock clock;
    readonly IGitRefResolver gitRefResolver;

    public DeprovisionEphemeralEnvironmentForProjectService(IDocumentStore<EphemeralDeploymentEnvironment, string> environmentStore,
        IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore,
        IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
        IRunGitRunbookService runGitRunbookService,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
        IRunbookRunCreator runbookRunCreator,
        IClock clock,
        IGitRefResolver gitRefResolver)
    {
        this.environmentStore = environmentStore;
        this.runbookRunStore = runbookRunStore;
        this.runbookSnapshotStore = runbookSnapshotStore;
        this.runGitRunbookService = runGitRunbookService;
        this.runbookStore = runbookStore;
        this.runbookRunCreator = runbookRunCreator;
        this.clock = clock;
        this.gitRefResolver = gitRefResolver;
    }

    /// <summary>
    /// The returned list holds only runs that were actually started. Projects that had no
    /// deprovisioning runbook, or whose run failed to start, are updated on the environment but not
    /// returned.
    /// </summary>
    public async Task<IReadOnlyList<RunbookRun>> DeprovisionForProjects(EphemeralDeploymentEnvironment ephemeralEnvironment,
        IReadOnlyList<Project> projects,
        CancellationToken cancellationToken)
    {
        // Validation runs first, so a project in any other status throws a DomainException before
        // any lookup, state change or save.
        var (provisionedProjects, notProvisionedProjects) = ValidateAndFilterProvisionedProjectStatus(ephemeralEnvironment, projects);

        // The snapshot lookup is handed to the static helper as a delegate; here it reads the run
        // and then its snapshot from the stores. An exception thrown during this resolution
        // propagates, so nothing is saved.
        var runbookRunIds = await GetDeprovisionRunbookIdentifiersForProjects(ephemeralEnvironment,
            provisionedProjects,
            GetSnapshotForRunbookRun,
            gitRefResolver,
            cancellationToken);

        // Projects that were never provisioned need no runbook and are marked as deprovisioned
        // straight away.
        notProvisionedProjects.ForEach(ephemeralEnvironment.ProjectDeprovisioned);

        var deprovisioningRuns = await CreateDeprovisioningRunbookRuns(ephemeralEnvironment,
            runbookRunIds,
            runGitRunbookService,
            runbookStore,
            runbookRunCreator,
            clock,
            cancellationToken);

        // All changes made above live only on the in-memory environment until this single update
        // persists them together.
        await environmentStore.Update(ephemeralEnvironment, cancellationToken);

        return deprovisioningRuns;
    }

    /// <summary>
    /// Sorts projects into provisioned and not provisioned. For example, with projects A
    /// Provisioned, B NotProvisioned and C in any other status, the method throws and names C. An
    /// empty input yields two empty lists.
    /// </summary>
    static (List<Project> ProvisionedProjects, List<Project> NotProvisionedProjects) ValidateAndFilterProvisionedProjectStatus(
        EphemeralDeploymentEnvironment ephemeralEnvironment,
        IReadOnlyList<Project> projects)
    {
        var provisionedProjects = new List<Project>();
        var notProvisionedProjects = new List<Project>();
        var invalidProjects = new List<Project>();
        foreach (var project in projects)
        {
            var provisioningStatus = ephemeralEnvironment.GetProvisioningStatusForProject(project);

            switch (provisioningStatus)
            {
                case EphemeralEnvironmentProjectStatus.Provisioned:
                    provisionedProjects.Add(project);
                    break;
                case EphemeralEnvironmentProjectStatus.NotProvisioned:
                    notProvisionedProjects.Add(project);
                    break;
                default:
                    invalidProjects.Add(project);
                    break;
            }
        }

        // Every invalid project is collected first, so the error message lists all of them rather
        // than only the first.
        if (invalidProjects.Count != 0)
        {
            var invalidProjectsString = string.Join(", ", invalidProjects.Select(p => p.Name));
            throw new DomainException("Cannot deprovision projects that are not in a provisioned or not provisioned state. Invalid projects: " + invalidProjectsString);
        }

        return (provisionedProjects, notProvisionedProjects);
    }

    /// <summary>
    /// Yields one entry per provisioned project, in input order. A null RunbookId marks a project
    /// with no deprovisioning runbook configured.
    /// </summary>
    internal static async Task<List<DeprovisionRunbookIdentifierForProject>> GetDeprovisionRunbookIdentifiersForProjects(
        EphemeralDeploymentEnvironment ephemeralEnvironment,
        IReadOnlyList<Project> provisionedProjects,
        Func<RunbookRunId, CancellationToken, Task<RunbookSnapshot>> getSnapshotForRunbookRun,
        IGitRefResolver gitRefResolver,
        CancellationToken cancellationToken)
    {
        var runbookIds = new List<DeprovisionRunbookIdentifierForProject>();
        foreach (var provisionedProject in provisionedProjects)
        {
            var deprovisionRunbookIdentifier = await GetDeprovisioningRunbookIdentifier(ephemeralEnvironment,
                provisionedProject,
                getSnapshotForRunbookRun,
                gitRefResolver,
                cancellationToken);

            runbookIds.Add(new DeprovisionRunbookIdentifierForProject(provisionedProject, deprovisionRunbookIdentifier));
        }

        return runbookIds;
    }

    /// <summary>
    /// Chooses the deprovisioning runbook to run. With no DeprovisioningRunbookId it returns null.
    /// If runbooks are not stored in Git, it returns a database id. Otherwise it returns a Git id
    /// on the default branch, or on the ref recorded in the snapshot of the run that provisioned
    /// the project when one exists.
    /// </summary>
    static async Task<RunbookIdentifier?> GetDeprovisioningRunbookIdentifier(EphemeralDeploymentEnvironment ephemeralEnvironment,
        Project project,
        Func<RunbookRunId, CancellationToken, Task<RunbookSnapshot>> getSnapshotForRunbookRun,
        IGitRefResolver gitRefResolver,
        CancellationToken cancellationToken)
    {
        if (project.DeprovisioningRunbookId == null)
        {
            return null;
        }

        // Only GitPersistenceSettings whose ConversionState reports RunbooksAreInGit as true reach
        // the Git path. Any other settings, including a project whose runbooks are not yet in Git,
        // use the database id.
        if (project.PersistenceSettings is not GitPersistenceSettings { ConversionState.RunbooksAreInGit: true } gitPersistenceSettings)
        {
            return new RunbookDatabaseId(project.DeprovisioningRunbookId.Value);
        }

        // The run that provisioned this project, if one was recorded, shows which Git ref the
        // environment was built from.
        var runbookId = ephemeralEnvironment.GetProvisioningRunbookRunId(project);
        if (runbookId == null)
        {
            return new RunbookGitId(project.Id.ToProjectId(), gitPersistenceSettings.DefaultBranch, project.DeprovisioningRunbookId.Value);
        }

        // The lookup has a side effect: the delegate reads the run and then its snapshot from the
        // stores.
        var snapshot = await getSnapshotForRunbookRun(runbookId, cancellationToken);
        if (snapshot.GitReference?.GitRef == null)
        {
            return new RunbookGitId(project.Id.ToProjectId(), gitPersistenceSettings.DefaultBranch, project.DeprovisioningRunbookId.Value);
        }

        // The ref taken from the snapshot is passed to the resolver together with the project, so
        // deprovisioning uses the ref the environment was provisioned from.
        var gitRef = await gitRefResolver.TryResolveOrDefaultBranch(snapshot.GitReference.GitRef, project, cancellationToken);
        return new RunbookGitId(project.Id.ToProjectId(), gitRef, project.DeprovisioningRunbookId.Value);
    }

    /// <summary>
    /// Starts runs one project at a time. A failure for one project is recorded on the environment
    /// and the loop moves on, so the remaining projects are still processed.
    /// </summary>
    internal static async Task<List<RunbookRun>> CreateDeprovisioningRunbookRuns(EphemeralDeploymentEnvironment ephemeralEnvironment,
        List<DeprovisionRunbookIdentifierForProject> runbookRunIds,
        IRunGitRunbookService runGitRunbookService,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
        IRunbookRunCreator runbookRunCreator,
        IClock clock,
        CancellationToken cancellationToken)
    {
        var runbookRuns = new List<RunbookRun>();

        foreach (var runbookId in runbookRunIds)
        {
            // A project without a deprovisioning runbook has nothing to run, so it is marked as
            // deprovisioned immediately.
            if (runbookId.RunbookId == null)
            {
                ephemeralEnvironment.ProjectDeprovisioned(runbookId.Project);
                continue;
            }

            RunbookRun runbookRun;
            try
            {
                runbookRun = await RunDeprovisioningRunbook(ephemeralEnvironment,
                    runbookId.Project,
                    runbookId.RunbookId,
                    runGitRunbookService,
                    runbookStore,
                    runbookRunCreator,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // Any exception, including the unrecognised-type one below, is turned into a
                // failure state that stores the message and the clock. It is not rethrown.
                ephemeralEnvironment.ProjectDeprovisioningFailed(runbookId.Project, ex.Message, clock);
                continue;
            }

            // The project is moved to its deprovisioning state only after a run exists to attach
            // to it.
            ephemeralEnvironment.DeprovisionProject(runbookId.Project, runbookRun);

            runbookRuns.Add(runbookRun);
        }

        return runbookRuns;
    }

    static async Task<RunbookRun> RunDeprovisioningRunbook(EphemeralDeploymentEnvironment ephemeralEnvironment,
        Project project,
        RunbookIdentifier runbookId,
        IRunGitRunbookService runGitRunbookService,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
        IRunbookRunCreator runbookRunCreator,
        CancellationToken cancellationToken)
    {
        // Dispatches on the concrete identifier type. Git runbooks go through the Git run service,
        // and database runbooks go through the run creator.
        if (runbookId is RunbookGitId gitRunbookId)
        {
            return await RunGitDeprovisionEphemeralEnvironment(project,
                gitRunbookId,
                ephemeralEnvironment,
                runGitRunbookService,
                cancellationToken);
        }

        if (runbookId is RunbookDatabaseId databaseRunbookId)
        {
            return await RunDatabaseDeprovisionEphemeralEnvironment(databaseRunbookId,
                ephemeralEnvironment,
                runbookStore,
                runbookRunCreator,
                cancellationToken);
        }

        // Any other identifier type throws here; the caller records this as a deprovisioning
        // failure.
        throw new Exception($"Cannot recognise runbook id type: {runbookId.Type}");
    }

    static async Task<RunbookRun> RunGitDeprovisionEphemeralEnvironment(Project project,
        RunbookGitId runbookId,
        EphemeralDeploymentEnvironment ephemeralEnvironment,
        IRunGitRunbookService runGitRunbookRunService,
        CancellationToken cancellationToken)
    {
        // The ephemeral environment itself is the single target environment of the run.
        var deploymentEnvironmentId = ephemeralEnvironment.Id.ToDeploymentEnvironmentId();
        var runRunbookRun = new RunGitRunbookRun(deploymentEnvironmentId);
        // Exactly one run request is sent. The remaining arguments are passed as null or empty
        // collections.
        var runGitDeploymentResponse = await runGitRunbookRunService.RunGitRunbooks(runbookId,
            project,
            [runRunbookRun],
            null,
            [],
            [],
            cancellationToken);

        // we know we are only running one deployment
        return runGitDeploymentResponse.Single();
    }

    /// <summary>
    /// Loads the runbook and creates a run against the ephemeral environment using the runbook's
    /// published snapshot. Single throws unless exactly one run comes back, and the caller records
    /// that as a failure.
    /// </summary>
    static async Task<RunbookRun> RunDatabaseDeprovisionEphemeralEnvironment(RunbookDatabaseId runbookId,
        EphemeralDeploymentEnvironment ephemeralEnvironment,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
        IRunbookRunCreator runbookRunCreator,
        CancellationToken cancellationToken)
    {
        var runbook = await runbookStore.GetAsync(runbookId, cancellationToken);
        return (await runbookRunCreator.Create(runbook.Id,
                [ephemeralEnvironment.Id.ToDeploymentEnvironmentId()],
                cancellationToken,
                useGuidedFailure: null,
                queueTime: null,
                tenantIds: null,
                runbookSnapshotNameOrId: runbook.PublishedRunbookSnapshotId))
            .Single();
    }

    /// <summary>
    /// Takes two reads: the run is fetched by id, then its snapshot is fetched by
    /// RunbookSnapshotId.
    /// </summary>
    async Task<RunbookSnapshot> GetSnapshotForRunbookRun(RunbookRunId runbookId, CancellationToken cancellationToken)
    {
        var runbookRun = await runbookRunStore.GetAsync(runbookId.Value, cancellationToken);
        return await runbookSnapshotStore.GetAsync(runbookRun.RunbookSnapshotId, cancellationToken);
    }

    /// <summary>
    /// Pairs a project with its resolved deprovisioning runbook, where null means there is no
    /// runbook to run.
    /// </summary>
    internal record DeprovisionRunbookIdentifierForProject(Project Project, RunbookIdentifier? RunbookId);
}
