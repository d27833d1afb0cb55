/*
 * Command handler that deprovisions a whole ephemeral environment. Handle loads the environment
 * and refuses with a DomainException while any server task for it is incomplete. It then loads the
 * projects the environment reports as deprovisionable and calls Deprovision on the environment.
 * Finally it hands the environment and projects to
 * DeprovisionEphemeralEnvironmentForProjectService, and the runbook runs that service returns
 * become the response as pairs of runbook run id and server task id.
 */
using System;
using System.Collections.Generic;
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

public class DeprovisionEphemeralEnvironmentCommandHandler : IHandleCommand<DeprovisionEphemeralEnvironmentCommand, DeprovisionEphemeralEnvironmentResponse>
{
    private readonly IDocumentStore<EphemeralDeploymentEnvironment, string> environmentStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskStore;
    private readonly DeprovisionEphemeralEnvironmentForProjectService deprovisionEphemeralEnvironmentForProjectService;

    public DeprovisionEphemeralEnvironmentCommandHandler(
        IDocumentStore<EphemeralDeploymentEnvironment, string> environmentStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskStore,
        DeprovisionEphemeralEnvironmentForProjectService deprovisionEphemeralEnvironmentForProjectService)
    {
        this.environmentStore = environmentStore;
        this.projectStore = projectStore;
        this.serverTaskStore = serverTaskStore;
        this.deprovisionEphemeralEnvironmentForProjectService = deprovisionEphemeralEnvironmentForProjectService;
    }

    public async Task<DeprovisionEphemeralEnvironmentResponse> Handle(DeprovisionEphemeralEnvironmentCommand command, CancellationToken cancellationToken)
    {
        var ephemeralEnvironment = await environmentStore
            .GetAsync(command.Id.Value, cancellationToken);

        // Example: with one completed and one running task for this environment the check is true,
        // so nothing is deprovisioned and the exception propagates.
        if (await DeploymentsAreActiveForEnvironment(ephemeralEnvironment, cancellationToken))
            throw new DomainException("Cannot deprovision an ephemeral environment with active deployments");

        // The project list is read before Deprovision() is called below; keep that order so the
        // list comes from the environment's state before that call.
        var projectsToDeprovisionIn = ephemeralEnvironment.DeprovisionableProjects()
            .Select(x => x.Value)
            .ToList();

        // Loads all listed projects in a single store call.
        var projects = await projectStore.GetManyAsync(projectsToDeprovisionIn, cancellationToken);

        // Called on the in-memory environment after the projects are loaded and before the service
        // starts the per-project work.
        ephemeralEnvironment.Deprovision();

        var tasks = await deprovisionEphemeralEnvironmentForProjectService.DeprovisionForProjects(ephemeralEnvironment, projects, cancellationToken);

        // Each returned run becomes a pair of runbook run id and server task id; no runs give an
        // empty list.
        return new DeprovisionEphemeralEnvironmentResponse(tasks.Select(run =>
            new EphemeralEnvironmentRunbookRun(run.Id.ToRunbookRunId(), run.TaskId.ToServerTaskId())).ToList());
    }

    private Task<bool> DeploymentsAreActiveForEnvironment(EphemeralDeploymentEnvironment ephemeralEnvironment,
        CancellationToken cancellationToken)
    {
        // Queries with all permissions, so tasks the caller cannot see still block. Any task for
        // this environment, from any project, counts while IsCompleted is false.
        return serverTaskStore.AsUserWithAllPermissions()
            .Query()
            .Where(x => x.EnvironmentId == ephemeralEnvironment.Id.ToDeploymentEnvironmentId())
            .AnyAsync(x => !x.IsCompleted, cancellationToken);
    }
}
