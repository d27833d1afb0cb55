/*
 * Records the outcome of a finished runbook task on an ephemeral environment, marking one
 * project's provisioning or deprovisioning as succeeded or failed. TaskCompleted passes the task
 * through a chain of guards: it must be a runbook run with environment and project ids, the
 * environment must be ephemeral, and the project and the runbook run found by task id must exist.
 * The run's id is then matched against the provisioning and deprovisioning run ids that the
 * environment holds for that project. The matching static helper turns the task state into a call
 * on the environment, and the environment is then saved. Every early exit only logs at Verbose
 * level and writes nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Time;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Serilog;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class EphemeralEnvironmentRunbookCompleteService
{
    /// <summary>
    /// The environment store is the only writable store, because the environment document is the
    /// only thing this service changes.
    /// </summary>
    readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
    readonly IClock clock;
    readonly ILogger logger;

    public EphemeralEnvironmentRunbookCompleteService(IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
        IClock clock,
        ILogger logger)
    {
        this.environmentDocumentStore = environmentDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.runbookRunDocumentStore = runbookRunDocumentStore;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task TaskCompleted(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // Both ids are nullable, so they are checked here before the later .Value accesses.
        if (!serverTask.IsRunbookRun() || serverTask.EnvironmentId == null || serverTask.ProjectId == null)
        {
            logger.Verbose("Task {TaskId} is not a runbook task", serverTask.Id);
            return;
        }

        var environment =
            await environmentDocumentStore.GetOrNullAsync(serverTask.EnvironmentId.Value, cancellationToken);
        // A missing environment and a non-ephemeral one both end here. The pattern binds the same
        // instance as environment, so changes made through ephemeralDeploymentEnvironment are the
        // ones saved at the end.
        if (environment is not EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment)
        {
            logger.Verbose("Environment {EnvironmentId} not found", serverTask.EnvironmentId);
            return;
        }

        // The activity starts only once the environment is known to be ephemeral, and it may be
        // null, hence the ?. on each tag.
        using var activity = ActivitySources.Default.StartActivity(nameof(EphemeralEnvironmentRunbookCompleteService) + ".TaskCompleted");
        activity?.AddTag("octopus.project_id", serverTask.ProjectId);
        activity?.AddTag("octopus.environment_id", environment.Id);

        var project = await projectDocumentStore.GetOrNullAsync(serverTask.ProjectId.Value, cancellationToken);
        if (project is null)
        {
            logger.Verbose("Project {ProjectId} not found", serverTask.ProjectId);
            return;
        }

        // A synchronous query that takes the first run whose TaskId equals this task's id.
        var runbookRun = runbookRunDocumentStore.Query()
            .Where(x => x.TaskId == serverTask.Id)
            .FirstOrDefault();
        if (runbookRun is null)
        {
            logger.Verbose("Runbook run not found for task {TaskId}", serverTask.Id);
            return;
        }

        activity?.AddTag("octopus.runbook_run_id", runbookRun.Id);

        // The provisioning id is compared first. A run matching neither id is unrelated to this
        // project's lifecycle and returns before anything is saved.
        if (runbookRun.Id.ToRunbookRunId() == ephemeralDeploymentEnvironment.GetProvisioningRunbookRunId(project))
        {
            UpdateProjectProvisioningStatus(serverTask, ephemeralDeploymentEnvironment, project, clock);
        }
        else if (runbookRun.Id.ToRunbookRunId() == ephemeralDeploymentEnvironment.GetDeprovisioningRunbookRunId(project))
        {
            UpdateProjectDeprovisioningStatus(serverTask, ephemeralDeploymentEnvironment, project, clock);
        }
        else
        {
            logger.Verbose("Task {TaskId} is not a provisioning or deprovisioning task for project {ProjectId}", serverTask, project.Id);
            return;
        }

        // This save also runs when the task state matched no case in the helper, in which case the
        // unchanged environment is written back.
        await environmentDocumentStore.Update(environment, cancellationToken);
    }

    /// <summary>
    /// Applies a deprovisioning result for one project to the environment in memory; TaskCompleted
    /// persists it.
    /// </summary>
    static void UpdateProjectDeprovisioningStatus(ServerTask serverTask,
        EphemeralDeploymentEnvironment environment,
        Project project,
        IClock clock)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(EphemeralEnvironmentRunbookCompleteService) + "." + nameof(UpdateProjectDeprovisioningStatus));
        activity?.AddTag("octopus.project_id", project.Id);
        activity?.AddTag("octopus.environment_id", environment.Id);

        // Only Failed, TimedOut and Success change anything; any other state leaves the
        // environment as it was.
        switch (serverTask.State)
        {
            case ServerTaskState.Failed or ServerTaskState.TimedOut:
                // When the task carries no error message, a fixed text is recorded so the failure
                // always has a reason.
                environment.ProjectDeprovisioningFailed(project, serverTask.ErrorMessage ?? "Deprovisioning task has failed", clock);
                break;
            case ServerTaskState.Success:
                environment.ProjectDeprovisioned(project);
                break;
        }
    }

    /// <summary>
    /// Mirror of the deprovisioning helper, calling the provisioning methods of the environment
    /// instead.
    /// </summary>
    static void UpdateProjectProvisioningStatus(ServerTask serverTask,
        EphemeralDeploymentEnvironment environment,
        Project project,
        IClock clock)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(EphemeralEnvironmentRunbookCompleteService) + "." + nameof(UpdateProjectProvisioningStatus));
        activity?.AddTag("octopus.project_id", project.Id);
        activity?.AddTag("octopus.environment_id", environment.Id);

        switch (serverTask.State)
        {
            case ServerTaskState.Failed or ServerTaskState.TimedOut:
                // The same fallback rule as for deprovisioning, with provisioning wording.
                environment.ProjectProvisioningFailed(project, serverTask.ErrorMessage ?? "Provisioning task has failed", clock);
                break;
            case ServerTaskState.Success:
                environment.ProjectProvisioned(project);
                break;
        }
    }
}
