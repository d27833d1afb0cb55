/*
 * Starts provisioning an ephemeral environment when a deployment task is created for it. The
 * handler loads the server task, environment, project, deployment and release in turn, and each
 * lookup uses ids taken from the one before. It returns early when any of them is absent or when
 * the task is not a deployment into an ephemeral environment. When everything is present, it opens
 * a tracing activity, runs ProvisionEphemeralEnvironmentForRelease inside the event's space
 * context, and then saves the environment.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;

namespace Octopus.Core.Features.EphemeralEnvironments.Rules.WhenAServerTaskIsCreated
{
    [Endpoint("MessageBusEndpoint")]
    public class StartProvisioningEphemeralEnvironment(
        ISpaceContextSwitcher spaceContextSwitcher,
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore,
        IDocumentStore<Model.Environments.DeploymentEnvironmentBase, string> environmentStore,
        IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore,
        ILogger logger)
        : IEventuallyHandleEvent<ServerTaskCreatedEvent>
    {
        readonly ISpaceContextSwitcher spaceContextSwitcher = spaceContextSwitcher;
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore = serverTaskStore;
        readonly IReadOnlyDocumentStore<Project, string> projectStore = projectStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore = deploymentStore;
        readonly IDocumentStore<Model.Environments.DeploymentEnvironmentBase, string> environmentStore = environmentStore;
        readonly IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore = releaseStore;

        public async Task Handle(ServerTaskCreatedEvent e, CancellationToken cancellationToken)
        {
            // Events with no space id are dropped before any store is read.
            if (e.SpaceId == null)
            {
                return;
            }

            var serverTask = await serverTaskStore.GetOrNullAsync(e.TaskId.Value, cancellationToken);
            // All five conditions must pass. A missing task logs a null task id because of
            // serverTask?.Id.
            if (serverTask == null || !serverTask.IsDeployment() || serverTask.EnvironmentId == null || serverTask.SpaceId == null || serverTask.ProjectId == null)
            {
                logger.Verbose("Server task {TaskId} is not a deployment task, or is missing required properties", serverTask?.Id);
                return;
            }

            var environment = await environmentStore.GetOrNullAsync(serverTask.EnvironmentId.Value, cancellationToken);
            // The type pattern also fails on null. A missing environment and an existing
            // non-ephemeral one therefore both return here, under the same log message.
            if (environment is not EphemeralDeploymentEnvironment ephemeralEnvironment)
            {
                logger.Verbose("Ephemeral environment {EnvironmentId} not found", serverTask.EnvironmentId);
                return;
            }

            var project = await projectStore.GetOrNullAsync(serverTask.ProjectId.Value, cancellationToken);
            if (project == null)
            {
                logger.Verbose("Project {ProjectId} not found", serverTask.ProjectId);
                return;
            }

            // The deployment id is derived from the task by GetDeploymentId, not read from the
            // event.
            var deployment = await deploymentStore.GetOrNullAsync(serverTask.GetDeploymentId(), cancellationToken);
            if (deployment == null)
            {
                logger.Verbose("Deployment {DeploymentId} not found", serverTask.GetDeploymentId());
                return;
            }

            var release = await releaseStore.GetOrNullAsync(deployment.ReleaseId, cancellationToken);
            if (release == null)
            {
                // Unlike the checks above, a missing release returns without logging anything.
                return;
            }

            // The activity may be null when nothing is listening, which is why each tag call uses
            // ?. The using declaration disposes it when Handle returns.
            using var activity = ActivitySources.Default.StartActivity("StartProvisioningEphemeralEnvironment.Handle", ActivityKind.Internal);
            activity?.AddTag("octopus.project_id", project.Id);
            activity?.AddTag("octopus.environment_id", environment.Id);
            activity?.AddTag("octopus.deployment_id", deployment.Id);
            activity?.AddTag("octopus.release_id", release.Id);

            // Provisioning runs in the space named by the event. The project, release and
            // environment were loaded outside that context and are captured by the lambda.
            await spaceContextSwitcher.PerformInSpaceContext<ProvisionEphemeralEnvironmentService>(e.SpaceId, async (provisioningService, ct) =>
            {
                await provisioningService.ProvisionEphemeralEnvironmentForRelease(project, release, ephemeralEnvironment, ct);
            }, cancellationToken);

            // The environment is saved only after provisioning returns, outside the space context.
            // If provisioning throws, nothing is written.
            await environmentStore.Update(ephemeralEnvironment, cancellationToken);
        }
    }
}
