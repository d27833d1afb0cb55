/*
 * Command handler that deprovisions one project inside an ephemeral environment. Handle loads the
 * environment and the project, then refuses with a DomainException while a server task for that
 * environment and project is incomplete. Otherwise it passes the single project to the same
 * DeprovisionEphemeralEnvironmentForProjectService used for whole-environment deprovisioning.
 * Unlike that handler, it does not call Deprovision on the environment, and it reports at most one
 * run.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class DeprovisionEphemeralEnvironmentForProjectCommandHandler : IHandleCommand<DeprovisionEphemeralEnvironmentForProjectCommand,
    DeprovisionEphemeralEnvironmentForProjectResponse>
{
    private readonly DeprovisionEphemeralEnvironmentForProjectService deprovisionEphemeralEnvironmentForProjectService;
    private readonly IDocumentStore<EphemeralDeploymentEnvironment, string> environmentStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskStore;

    public DeprovisionEphemeralEnvironmentForProjectCommandHandler(
        DeprovisionEphemeralEnvironmentForProjectService deprovisionEphemeralEnvironmentForProjectService,
        IDocumentStore<EphemeralDeploymentEnvironment, string> environmentStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskStore)
    {
        this.deprovisionEphemeralEnvironmentForProjectService = deprovisionEphemeralEnvironmentForProjectService;
        this.environmentStore = environmentStore;
        this.projectStore = projectStore;
        this.serverTaskStore = serverTaskStore;
    }

    public async Task<DeprovisionEphemeralEnvironmentForProjectResponse> Handle(DeprovisionEphemeralEnvironmentForProjectCommand command,
        CancellationToken cancellationToken)
    {
        var ephemeralEnvironment = await environmentStore
            .GetAsync(command.EnvironmentId.Value, cancellationToken);

        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);

        // Only tasks for this project block; a running task for another project in the same
        // environment does not.
        if (await IsDeploymentActiveForEnvironment(ephemeralEnvironment, project, cancellationToken))
            throw new DomainException("Cannot deprovision an ephemeral environment with active deployments");

        // The collection expression wraps the project in a one-element collection so the
        // multi-project service can be reused.
        var tasks = await deprovisionEphemeralEnvironmentForProjectService.DeprovisionForProjects(ephemeralEnvironment, [project],
            cancellationToken);

        // Lazily maps runs to pairs of runbook run id and server task id; only the first pair is
        // used below.
        var deprovisioningTasks = tasks
            .Select(run => new EphemeralEnvironmentRunbookRun(run.Id.ToRunbookRunId(), run.TaskId.ToServerTaskId()));

        return new DeprovisionEphemeralEnvironmentForProjectResponse
        {
            DeprovisioningRun = deprovisioningTasks.FirstOrDefault()
        };
    }

    private Task<bool> IsDeploymentActiveForEnvironment(EphemeralDeploymentEnvironment ephemeralEnvironment, Project project,
        CancellationToken cancellationToken)
    {
        // Runs with all permissions so tasks hidden from the caller still count; both the
        // environment id and the project id must match, and IsCompleted must be false.
        return serverTaskStore.AsUserWithAllPermissions()
            .Query()
            .Where(x => x.EnvironmentId == ephemeralEnvironment.Id.ToDeploymentEnvironmentId() && x.ProjectId == project.Id.ToProjectId())
            .AnyAsync(x => !x.IsCompleted, cancellationToken);
    }
}
