/*
 * Handles a command to publish a deployment to Jira Service Desk. It calls the change-request
 * publisher with the deployment id and unwrapped service id, then maps the result to a DTO. That
 * DTO is returned inside a completion event carrying the command's process, space, step, machine
 * and Jira execution ids. Handle publishes the event on the bus. Publish is public, so the event
 * can also be built without sending it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.ExecutionsV2;
using CalvaDor.Extensibility.JiraIntegration.API;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers.Jira;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Jira
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class PublishDeploymentToJiraServiceDeskCommandHandler : IHandleMessages<PublishDeploymentToJiraServiceDeskCommand>
    {
        readonly IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher;

        public PublishDeploymentToJiraServiceDeskCommandHandler(IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher)
        {
            this.jiraServiceDeskChangeRequestPublisher = jiraServiceDeskChangeRequestPublisher;
        }

        public async Task Handle(PublishDeploymentToJiraServiceDeskCommand message, IMessageHandlerContext context)
        {
            using (var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle PublishDeploymentToJiraServiceDeskCommand"))
            {
                // Passes CancellationToken.None, not context.CancellationToken, so the Jira call
                // is not cancelled along with the message handler; any exception from it
                // propagates uncaught.
                var publishDeploymentToJiraServiceDeskCommandCompletedEvent = await Publish(message, CancellationToken.None);
                await context.Publish(publishDeploymentToJiraServiceDeskCommandCompletedEvent);
            }
        }

        public async Task<JiraServiceDeskChangeRequestActionCompletedServiceBusEvent> Publish(
            PublishDeploymentToJiraServiceDeskCommand command,
            CancellationToken cancellationToken)
        {
            // ServiceId is unwrapped with .Value before the call; the publisher's result is mapped
            // to a DTO before being placed in the event.
            var jiraDeploymentPublishResultDto = MapFromJiraDeploymentPublishResultToDto.Map(await jiraServiceDeskChangeRequestPublisher.Execute(command.DeploymentId, command.ServiceId.Value, cancellationToken));
                
            // Constructor arguments are positional: ProcessExecutionId, SpaceId, StepExecutionId,
            // MachineExecutionId, JiraExecutionId, then the result DTO.
            return new JiraServiceDeskChangeRequestActionCompletedServiceBusEvent(
                command.ProcessExecutionId,
                command.SpaceId,
                command.StepExecutionId,
                command.MachineExecutionId,
                command.JiraExecutionId,
                jiraDeploymentPublishResultDto);
        }
    }
}
