/*
 * Retries provisioning of an ephemeral environment for a project in response to a command. It
 * loads the project and environment, rejects any environment that is not an
 * EphemeralDeploymentEnvironment, and fetches the provisioning runbook run the environment holds
 * for that project, if there is one. All of this goes to ProvisionEphemeralEnvironmentService. The
 * environment is saved only after that call returns, and the response carries the ids of the
 * runbook run the service returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class RetryProvisioningEphemeralEnvironmentCommandHandler(
    ProvisionEphemeralEnvironmentService provisionEphemeralEnvironmentService,
    IReadOnlyDocumentStore<Project, string> projectStore,
    IDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
    IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore) :
    IHandleCommand<RetryProvisioningEphemeralEnvironmentCommand, RetryProvisioningEphemeralEnvironmentResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectStore = projectStore;
    readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentStore = environmentStore;
    readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore = runbookRunStore;

    public async Task<RetryProvisioningEphemeralEnvironmentResponse> Handle(RetryProvisioningEphemeralEnvironmentCommand command, CancellationToken cancellationToken)
    {
        //Load model objects
        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
        var environment = await environmentStore.GetAsync(command.EnvironmentId.Value, cancellationToken);
        // The type pattern both checks and casts. An ordinary environment throws here, before any
        // runbook run lookup or save.
        if (environment is not EphemeralDeploymentEnvironment ephemeralEnvironment)
        {
            throw new InvalidOperationException($"Environment {environment.Name} is not an ephemeral environment. Provisioning cannot be retried.");
        }
        var provisioningRunbookRunId = ephemeralEnvironment.GetProvisioningRunbookRunId(project);
        // When no run id is recorded for this project, the service receives null instead of an
        // earlier run. Otherwise the earlier run is loaded by its id.
        var IfAlreadyProvisioningOrFailedProvisioningRunbookRun = provisioningRunbookRunId != null ? await runbookRunStore.GetAsync(provisioningRunbookRunId.Value, cancellationToken) : null;

        //Execute Command
        var runbookRun = await provisionEphemeralEnvironmentService.RetryProvisioningEphemeralEnvironment(project, ephemeralEnvironment, IfAlreadyProvisioningOrFailedProvisioningRunbookRun, cancellationToken);

        //Persist model changes
        await environmentStore.Update(ephemeralEnvironment, cancellationToken);

        // Converts the returned run's Id and TaskId into message-contract id types for the
        // response.
        return new RetryProvisioningEphemeralEnvironmentResponse(new EphemeralEnvironmentRunbookRun(runbookRun.Id.ToRunbookRunId(), runbookRun.TaskId.ToServerTaskId()));
    }
}
