/*
 * Starts a Jira Service Desk change request for the current deployment and fails the step if the
 * request fails. Both entry points lead to the target-aware Execute. It evaluates the variables,
 * reads the deployment id and service id, and passes them to ExecuteCommand. ExecuteCommand calls
 * the publisher, writes the publisher's logs to the task log, then throws if a failure reason came
 * back.
 */
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.JiraIntegration.API;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Jira
{
    public class JiraServiceDeskActionHandler : IServerActionHandler, ITargetActionHandler
    {
        readonly IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher;
        readonly ITaskLogFactory taskLogFactory;
        readonly BaseTagTesterFactory tagTesterFactory;

        public JiraServiceDeskActionHandler(IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher, ITaskLogFactory taskLogFactory, BaseTagTesterFactory tagTesterFactory)
        {
            this.jiraServiceDeskChangeRequestPublisher = jiraServiceDeskChangeRequestPublisher;
            this.taskLogFactory = taskLogFactory;
            this.tagTesterFactory = tagTesterFactory;
        }

        async Task ExecuteCommand(string deploymentId, string jiraServiceDeskChangeRequestId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var result = await jiraServiceDeskChangeRequestPublisher.Execute(
                deploymentId.ToDeploymentId(),
                jiraServiceDeskChangeRequestId,
                cancellationToken
            );
            // Logs are written before the failure check, so a failed request still leaves its
            // output in the task log.
            result.WriteLogs(taskLogFactory, taskLog);

            if (result.FailureReason != null)
            {
                throw new ControlledActionFailedException(result.FailureReason);
            }
        }

        public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // A server-side run has no target, so null is passed as the deployment target.
            await Execute(command, null, taskLog, cancellationToken);
        }

        public async Task Execute(ActionCommand command, ExecutionsDeploymentTarget deploymentTarget, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var evaluatedVariables = command.DangerousSensitiveValueExposingEvaluateVariables(tagTesterFactory, deploymentTarget);
            // A missing deployment id falls back to an empty string instead of failing here.
            var deploymentId = evaluatedVariables.Get(KnownVariables.Deployment.Id, "");

            var jiraServiceDeskChangeRequestId = evaluatedVariables.Get("Octopus.Action.JiraIntegration.ServiceDesk.ServiceId", null);
            // Null (the default above), empty and whitespace-only service ids all stop the step
            // before the publisher is called.
            if (string.IsNullOrWhiteSpace(jiraServiceDeskChangeRequestId))
                throw new ControlledActionFailedException("ServiceId is not set");
            
            await ExecuteCommand(deploymentId, jiraServiceDeskChangeRequestId, taskLog, cancellationToken);
        }
    }
}
