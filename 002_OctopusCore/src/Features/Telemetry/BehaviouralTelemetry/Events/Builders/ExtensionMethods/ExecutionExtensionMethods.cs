/*
 * Reports whether an execution's environment falls in the last phase of its project's lifecycle.
 * It loads the project, then that project's lifecycle, then asks the lifecycle.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Lifecycles;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods
{
    public static class ExecutionExtensionMethods
    {
        public static async Task<bool> IsLastPhase(this IExecution deployment,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore,
            CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(deployment.ProjectId.Value, cancellationToken);
            // The lifecycle id comes from the project, so these two reads have to run in this
            // order.
            var lifecycle = await lifecycleStore.GetAsync(project.LifecycleId, cancellationToken);

            return lifecycle.IsEnvironmentInLastPhase(deployment.EnvironmentId);
        }
    }
}
