/*
 * Turns a planned action's outcome into a deployment or runbook-run action event and hands it to a
 * subclass to send. Publish builds the event from the plan's execution, the action, the project id
 * and the root task log's correlation id, then calls the abstract PublishEvent. Subclasses decide
 * how the event leaves the process.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public abstract class BaseEventPublisher : IActionEventPublisher
{
    /// <summary>
    /// Implemented by subclasses to deliver the event that Publish built. Publish calls it only
    /// with a non-null event.
    /// </summary>
    protected abstract Task PublishEvent(ActionEvent actionEvent, CancellationToken cancellationToken);
    public async Task Publish(ExecutionPlan plan, bool failed, Core.ExecutionsV2.Planning.PlannedAction action, ITaskLog taskLogRoot, CancellationToken cancellationToken)
    {
        // The execution type picks the event shape. Deployment converts the execution id to a
        // deployment id, Runbook converts it to a runbook-run id, and any other type yields null.
        // The other fields are filled the same way for both.
        var actionEvent = plan.Execution.ExecutionType switch
        {
            ExecutionType.Deployment => (ActionEvent)new DeploymentActionEvent(failed,
                plan.Execution.Id.ToDeploymentId(),
                action.ActionId,
                action.ActionType,
                plan.ProjectId,
                taskLogRoot.CorrelationId.ToCorrelationId(),
                action.MachineId.ToMachineId()),
            ExecutionType.Runbook => new RunbookRunActionEvent(failed,
                plan.Execution.Id.ToRunbookRunId(),
                action.ActionId,
                action.ActionType,
                plan.ProjectId,
                taskLogRoot.CorrelationId.ToCorrelationId(),
                action.MachineId.ToMachineId()),
            _ => null
        };

        // Execution types other than Deployment and Runbook publish nothing and return without
        // error.
        if (actionEvent is null)
        {
            return;
        }

        await PublishEvent(actionEvent, cancellationToken);
    }
}
