/*
 * Turns the outcome of one action into a mediator notification. The execution type picks a
 * deployment or runbook-run event and converts the execution id to the matching id type. The built
 * event is then published through the injected mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace Octopus.Core.ExecutionsV2.ActionEvents
{
    public class ActionEventPublisher
    {
        readonly IMediator mediator;

        public ActionEventPublisher(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task Publish(ModellingExecutionId executionId, ExecutionType executionType, ProjectId projectId, string? actionId, string? actionType, MachineId? machineId, CorrelationId correlationId, bool failed, CancellationToken cancellationToken)
        {
            // Deployment and Runbook map to their own event types; any other execution type gives
            // null.
            ActionEvent? actionEvent = executionType switch
            {
                ExecutionType.Deployment => new DeploymentActionEvent(failed, executionId.ToDeploymentId(), actionId, actionType, projectId, correlationId, machineId),
                ExecutionType.Runbook => new RunbookRunActionEvent(failed, executionId.ToRunbookRunId(), actionId, actionType, projectId, correlationId, machineId),
                _ => null
            };

            // For an unrecognised execution type the method returns without publishing and without
            // raising an error.
            if (actionEvent is null)
                return;

            await mediator.Publish(actionEvent, cancellationToken);
        }
    }
}
