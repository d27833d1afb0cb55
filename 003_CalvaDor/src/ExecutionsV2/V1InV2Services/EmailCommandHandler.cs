/*
 * Handles an EmailCommand from the service bus by sending the email through the injected sending
 * service, logging to the task log created from the command's correlation id. It then publishes a
 * succeeded or failed event carrying the email, process, step and machine execution ids. An
 * exception from the log, the send or the success publish is caught and reported as a failed
 * event. Each message is handled inside a tracing activity linked to the incoming message headers.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;


namespace CalvaDor.ExecutionsV2.V1InV2Services;

[Endpoint("ExecutionsEndpoint")]
public class EmailCommandHandler : IHandleMessages<EmailCommand>
{
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IEmailSendingService emailSendingService;

    public EmailCommandHandler(IEmailSendingService emailSendingService, ITaskLogFactory taskLogFactory)
    {
        this.taskLogFactory = taskLogFactory;
        this.emailSendingService = emailSendingService;
    }

    public async Task Handle(EmailCommand command, IMessageHandlerContext context)
    {
        using (ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle EmailCommand"))
        {
            try
            {
                var taskLog = taskLogFactory.Create(command.TaskLogCorrelationId);
                await emailSendingService.SendEmail(command, taskLog, context.CancellationToken);
                await PublishEmailSendingSucceededEvent(command, context);
            }
            catch (Exception e)
            {
                // If the email went out but the success publish threw, this still publishes a
                // failed event.
                await PublishEmailSendingFailedEvent(e, command, context);
            }
        }
    }

    async Task PublishEmailSendingSucceededEvent(EmailCommand command, IMessageHandlerContext context)
    {
        var @event = new EmailSendingSucceededServiceBusEvent(command.EmailId, command.ProcessExecutionId, command.StepExecutionId, command.MachineExecutionId);
        await context.Publish(@event);
    }

    async Task PublishEmailSendingFailedEvent(Exception exception, EmailCommand command, IMessageHandlerContext context)
    {
        // The exception is mapped to an error DTO so subscribers get the failure details.
        var mappedError = KnownExecutionErrorDtoMapper.FromException(exception);
        var @event = new EmailSendingFailedServiceBusEvent(command.EmailId, command.ProcessExecutionId, command.StepExecutionId, command.MachineExecutionId, mappedError);
        await context.Publish(@event);
    }
}
