/*
 * Publishes to Jira Service Desk within the start call rather than by sending a command. Start
 * builds the command, calls the injected publisher with its deployment id and unwrapped service
 * id, and maps the awaited result straight to Failed or Complete, so the execution finishes in one
 * step. HandleInternal throws if it is ever called.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.JiraIntegration.API;

namespace CalvaDor.ExecutionsV2.Model.Executions.Jira;

public class ServiceBasedJiraServiceDeskActionHandlerExecution : JiraServiceDeskActionHandlerExecution
{
    IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher;

    public ServiceBasedJiraServiceDeskActionHandlerExecution(Guid id, IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher)
        : base(id)
    {
        this.jiraServiceDeskChangeRequestPublisher = jiraServiceDeskChangeRequestPublisher;
    }

    /// <summary>
    /// Ids here come from Guid.NewGuid().
    /// </summary>
    public static ServiceBasedJiraServiceDeskActionHandlerExecution Create(IJiraServiceDeskChangeRequestPublisher jiraServiceDeskChangeRequestPublisher)
        => new(Guid.NewGuid(), jiraServiceDeskChangeRequestPublisher);

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var commandResult = CreateCommand(props);
        if (commandResult.HasError)
        {
            return ExecutionOutcome.Failed(commandResult.Error);
        }

        // ServiceId.Value unwraps the sensitive string for the publisher, and the operation
        // cancellation token is passed through to it.
        var result = await jiraServiceDeskChangeRequestPublisher.Execute(commandResult.Value.DeploymentId, commandResult.Value.ServiceId.Value, executionCancellation.OperationCancellationToken);
        return GetFinalOutcome(props, result);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        throw new InvalidOperationException("This method should not be called for service-based Jira Service Desk action handler executions.");
    }
}
