/*
 * Shared base for the event-based and service-based Jira Service Desk executions. CreateCommand
 * reads the deployment id and service id from the action's evaluated variables and packs them,
 * with this execution's ids, into a publish command, or returns an activity-failed error.
 * GetFinalOutcome writes a publish result's logs and maps it to Failed or Complete.
 */
using System;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.Extensibility.JiraIntegration.API;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Executions.Jira;

public abstract class JiraServiceDeskActionHandlerExecution : ServerActionHandlerExecution
{
    protected JiraServiceDeskActionHandlerExecution(Guid id)
    {
        Id = id;
    }

    protected Result<PublishDeploymentToJiraServiceDeskCommand> CreateCommand(DispatcherExecutionProps props)
    {
        // The service id read from these variables is wrapped with ToSensitiveString before it
        // enters the command.
        var commandVariables = props.ActionCommand.DangerousSensitiveValueExposingEvaluateVariables(props.StepExecutionProps.TagTesterFactory, props.DeploymentTarget);
        // The empty-string default makes an absent variable fail the whitespace check below with
        // an activity-failed error.
        var deploymentId = commandVariables.Get(KnownVariables.Deployment.Id, string.Empty);
        if (string.IsNullOrWhiteSpace(deploymentId))
        {
            return Result<PublishDeploymentToJiraServiceDeskCommand>.CreateError(KnownExecutionError.CreateActivityFailedError("DeploymentId is not set"));
        }

        string serviceId = commandVariables.Get("Octopus.Action.JiraIntegration.ServiceDesk.ServiceId", null);
        // A null default plus IsNullOrEmpty rejects both an absent and an empty service id.
        if (string.IsNullOrEmpty(serviceId))
        {
            return Result<PublishDeploymentToJiraServiceDeskCommand>.CreateError(KnownExecutionError.CreateActivityFailedError("ServiceId is not set"));
        }

        return Result<PublishDeploymentToJiraServiceDeskCommand>.CreateSuccess(new PublishDeploymentToJiraServiceDeskCommand(
            props.StepExecutionProps.ProcessExecutionId,
            props.SpaceId,
            props.StepExecutionId,
            props.MachineExecutionId,
            new JiraExecutionId(Id),
            deploymentId.ToDeploymentId(),
            serviceId.ToSensitiveString())
        );
    }

    protected static ExecutionOutcome GetFinalOutcome(DispatcherExecutionProps props, JiraDeploymentPublishResult result)
    {
        // Logs are written before the check, so failed publishes are logged too.
        result.WriteLogs(props.TaskLogFactory, props.TaskLogForActionAndTarget);

        // A non-null FailureReason becomes the activity-failed error message; otherwise the step
        // completes.
        if (result.FailureReason != null)
        {
            return ExecutionOutcome.Failed(KnownExecutionError.CreateActivityFailedError(result.FailureReason));
        }

        return ExecutionOutcome.Complete();
    }
}
