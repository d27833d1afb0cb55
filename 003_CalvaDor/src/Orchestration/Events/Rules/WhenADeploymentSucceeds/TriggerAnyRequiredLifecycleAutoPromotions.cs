/*
 * Reacts to either form of task-succeeded event by loading the server task by id. A task that
 * cannot be found is logged as a warning and ignored. Only tasks named "Deploy" continue; for
 * those, the lifecycle evaluator resolved in the task's space evaluates automatic deployments for
 * the deployment whose id is read from the task's arguments.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Resources.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Spaces;
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;
using Octopus.Core.Persistence;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.Events.Rules.WhenADeploymentSucceeds
{
    [Endpoint("MessageBusEndpoint")]
    public class TriggerAnyRequiredLifecycleAutoPromotions :
        IEventuallyHandleEvent<TaskSucceededEvent>,
        IEventuallyHandleEvent<ServerTaskSucceededEvent>
    {
        private readonly ISpaceContextSwitcher spaceContextSwitcher;
        private readonly ILogger logger;
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;

        public TriggerAnyRequiredLifecycleAutoPromotions(ISpaceContextSwitcher spaceContextSwitcher,
            ILogger logger,
            IDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.logger = logger;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        public async Task Handle(TaskSucceededEvent e, CancellationToken cancellationToken)
        {
            var task = await serverTaskDocumentStore.GetOrNullAsync(e.TaskId, cancellationToken);
            if (task == null)
            {
                logger.Warning("Cannot trigger required lifecycle auto-promotions, Task {TaskId} not found", e.TaskId);
                return;
            }

            await EvaluateLifecycleInSpaceContext(task, cancellationToken);
        }

        public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
        {
            // The newer event carries a typed task id, so its Value is unwrapped for the
            // string-keyed store lookup.
            var task = await serverTaskDocumentStore.GetOrNullAsync(e.TaskId.Value, cancellationToken);
            if (task == null)
            {
                logger.Warning("Cannot trigger required lifecycle auto-promotions, Task {TaskId} not found", e.TaskId);
                return;
            }

            await EvaluateLifecycleInSpaceContext(task, cancellationToken);
        }

        private async Task EvaluateLifecycleInSpaceContext(ServerTask task, CancellationToken cancellationToken) {
             // The name match is exact and case-sensitive, so any task not named exactly "Deploy"
             // is skipped silently.
             if (task.Name != "Deploy")
                 return;

             // The deployment id comes from the task's "DeploymentId" argument read as a string,
             // and the evaluator runs in the task's own space with the token passed through by the
             // switcher.
             await spaceContextSwitcher.PerformInSpaceContext<ILifecycleEvaluator>(task.SpaceId
                 , async (lifecycleEvaluator, ct) => await lifecycleEvaluator.EvaluateAutoDeploymentsOnDeploymentSucceeded(task.SpaceId, task.Arguments.Value<string>("DeploymentId").ToDeploymentId(), logger, ct),
                 cancellationToken);
         }
    }
}
