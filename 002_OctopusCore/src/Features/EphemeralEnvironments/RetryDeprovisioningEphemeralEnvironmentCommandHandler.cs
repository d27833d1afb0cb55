/*
 * Handles a command to retry deprovisioning one project from an ephemeral environment. It loads
 * the project and environment by their string ids and rejects environments that are not ephemeral.
 * If the environment records an earlier deprovisioning run for the project, that run is loaded
 * too. The handler hands these to DeprovisionEphemeralEnvironmentService, then saves the
 * environment and returns the new run's id and server task id.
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

namespace Octopus.Core.Features.EphemeralEnvironments
{
    public class RetryDeprovisioningEphemeralEnvironmentCommandHandler : IHandleCommand<RetryDeprovisioningEphemeralEnvironmentCommand,
        RetryDeprovisioningEphemeralEnvironmentResponse>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        /// <summary>
        /// Writable, unlike the other stores, because the handler saves the environment after the
        /// retry.
        /// </summary>
        private readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
        private readonly DeprovisionEphemeralEnvironmentService deprovisionEphemeralEnvironmentService;

        public RetryDeprovisioningEphemeralEnvironmentCommandHandler(
            DeprovisionEphemeralEnvironmentService deprovisionEphemeralEnvironmentService,
            DeprovisionEphemeralEnvironmentForProjectService deprovisionEphemeralEnvironmentForProjectService,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore)
        {
            this.deprovisionEphemeralEnvironmentService = deprovisionEphemeralEnvironmentService;
            this.projectStore = projectStore;
            this.environmentStore = environmentStore;
            this.runbookRunStore = runbookRunStore;
        }

        public async Task<RetryDeprovisioningEphemeralEnvironmentResponse> Handle(
            RetryDeprovisioningEphemeralEnvironmentCommand command,
            CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            var deploymentEnvironment = await environmentStore.GetAsync(command.EnvironmentId.Value, cancellationToken);

            // The pattern both rejects and casts. The error message uses the base type's Name
            // because the ephemeral cast has failed.
            if (deploymentEnvironment is not EphemeralDeploymentEnvironment ephemeralEnvironment)
            {
                throw new InvalidOperationException($"Environment {deploymentEnvironment.Name} is not an ephemeral environment. Deprovisioning cannot be retried.");
            }

            // A null id means no earlier deprovisioning run is recorded; null is then passed on,
            // not looked up.
            var previousRunbookRunId = ephemeralEnvironment.GetDeprovisioningRunbookRunId(project);
            var previousRunbookRun = previousRunbookRunId is null ? null : await runbookRunStore.GetAsync(previousRunbookRunId.Value, cancellationToken);

            var runbookRun = await deprovisionEphemeralEnvironmentService.RetryDeprovisioningEphemeralEnvironment(project, ephemeralEnvironment, previousRunbookRun, cancellationToken);
            // Update must come after the retry call so that whatever the service changed on the
            // environment is the state that gets saved.
            await environmentStore.Update(ephemeralEnvironment, cancellationToken);

            // The string ids of the new run and its task are converted to typed ids for the
            // response.
            return new RetryDeprovisioningEphemeralEnvironmentResponse(
                new EphemeralEnvironmentRunbookRun(
                    runbookRun.Id.ToRunbookRunId(),
                    runbookRun.TaskId.ToServerTaskId()));
        }
    }
}
