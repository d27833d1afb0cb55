/*
 * Decides whether a new deployment or runbook run should execute as a priority task. Nothing is
 * priority unless the license allows it. Runbook runs follow only their own priority setting.
 * Deployments combine their own setting, the caller's permission to set priority, the channel type
 * and the lifecycle phase that contains the target environment. Document reads run with all
 * permissions because this class enforces only the priority permission itself.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.ServerTasks
{
    public class TaskPriority : IExecutionPriority
    {
        private readonly IPriorityTaskLicenseChecker priorityTaskLicenseChecker;
        private readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IAccessChecker<PriorityTaskModel> accessChecker;

        public TaskPriority(
            IPriorityTaskLicenseChecker priorityTaskLicenseChecker,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IAccessChecker<PriorityTaskModel> accessChecker)
        {
            this.priorityTaskLicenseChecker = priorityTaskLicenseChecker;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.accessChecker = accessChecker;
        }

        /// <summary>
        /// This method should only be called once at task creation time. After that, task.Priority should be relied on to determine priority
        /// </summary>
        public async Task<bool> IsPriorityExecution(
            IExecution execution,
            CancellationToken cancellationToken
        )
        {
            // The license check comes first, so without it no execution is priority and no
            // permission check or document read happens.
            if (!priorityTaskLicenseChecker.CanUseTaskPriority())
            {
                return false;
            }

            // Any execution type other than Deployment or RunbookRun throws a DomainException.
            return execution switch
            {
                Deployment deployment => await IsPriorityDeployment(deployment, cancellationToken),
                RunbookRun runbookRun => IsPriorityRunbookRun(runbookRun, cancellationToken),
                _ => throw new DomainException("Unknown execution type")
            };
        }

        private async Task<bool> IsPriorityDeployment(Deployment deployment, CancellationToken cancellationToken)
        {
            var model = new PriorityTaskModel(deployment.SpaceId, deployment.ProjectId, deployment.EnvironmentId, deployment.TenantId);
            // Any setting other than DeferToLifecycle is honoured at once if the user may create
            // priority tasks for this space, project, environment and tenant. In every other case
            // the channel and lifecycle below decide.
            if (deployment.Priority is not PriorityMode.DeferToLifecycle && accessChecker.CanCreate(model).IsAllowed)
            {
                return deployment.Priority is PriorityMode.Priority;
            }

            var channel = await channelDocumentStore.AsUserWithAllPermissions("This class only enforces priority permissions").GetAsync(deployment.ChannelId.Value, cancellationToken);

            if (channel.Type == ChannelType.EphemeralEnvironment)
            {
                // Ephemeral environment lifecycles are automatically created and updated when the Ephemeral Environment is created.
                // This business rule protects against that automatic creation trigging priority permission.
                return false;
            }

            // The channel's lifecycle is used; only when the channel has none is the project
            // loaded for its lifecycle.
            var lifecycleId = channel.LifecycleId?.ToString()
                              ?? (await projectDocumentStore.AsUserWithAllPermissions("This class only enforces priority permissions").GetAsync(deployment.ProjectId.Value, cancellationToken)).LifecycleId;
            var lifecycle = await lifecycleDocumentStore.AsUserWithAllPermissions("This class only enforces priority permission")
                .GetAsync(lifecycleId, cancellationToken);

            // get the target phase (if there is one)
            var targetPhase = lifecycle
                .Phases
                .Where(p => p.AllDeploymentTargets.Contains(deployment.EnvironmentId))
                .FirstOrDefault();

            // Only the first phase that lists the deployment's environment among its targets
            // counts, and no such phase means the phase is not priority.
            var isTargetPhasePriority = targetPhase != null && targetPhase.IsPriorityPhase;

            // Asking for Priority when the lifecycle would not grant it must pass AssertCanCreate.
            // When the phase is already priority, no permission is checked.
            if (deployment.Priority == PriorityMode.Priority && !isTargetPhasePriority)
            {
                accessChecker.AssertCanCreate(model);
            }

            // Example: DeferToLifecycle with the environment in a priority phase gives true.
            // Priority gives true once past the check above, and any other mode gives false.
            return deployment.Priority switch
            {
                PriorityMode.DeferToLifecycle => isTargetPhasePriority,
                PriorityMode.Priority => true,
                _ => false
            };
        }

        /// <summary>
        /// Only an explicit Priority setting counts; the license check happens in
        /// IsPriorityExecution, not here.
        /// </summary>
        public bool IsPriorityRunbookRun(RunbookRun runbookRun, CancellationToken cancellationToken)
        {
            return runbookRun.Priority == PriorityMode.Priority;
        }
    }
}
