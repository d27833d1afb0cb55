using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.V1InV2Services;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// This component is used to send a single email message for legacy V1 execution pipelines, which are based on
/// ServiceBus messaging. This component is not intended for use in the modern V2 execution pipelines, where
/// ServiceBus is no longer the primary communications mechanism between the coordinator and executor components.
/// </summary>
public class ServiceBasedEmailActionHandlerExecution : EmailActionHandlerExecutionBase
{
    readonly IEmailSendingService emailSendingService;

    private ServiceBasedEmailActionHandlerExecution(Guid id, EmailId emailId, IEmailSendingService emailSendingService)
        : base(id, emailId)
    {
        this.emailSendingService = emailSendingService;
    }

    public static ServiceBasedEmailActionHandlerExecution Create(IEmailSendingService emailSendingService) =>
        new(Guid.NewGuid(), new EmailId(), emailSendingService);

    /// <summary>
    /// The email is sent directly and awaited, with no message round trip. Any exception from
    /// sending becomes a failed outcome instead of being thrown.
    /// </summary>
    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        var emailCommand = CreateCommand(props);
        try
        {
            // The task log is keyed by the command's correlation id, so send messages appear under
            // that email's log entry.
            var messagesTaskLog = props.TaskLogFactory.Create(emailCommand.TaskLogCorrelationId);
            await emailSendingService.SendEmail(emailCommand, messagesTaskLog, executionCancellation.OperationCancellationToken);
            return ExecutionOutcome.Complete();
        }
        catch (Exception ex)
        {
            return ExecutionOutcome.Failed(KnownExecutionError.Create(ex));
        }
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        throw new NotSupportedException("This component should only be used in the V1 pipeline and does not support message handling.");
    }
}
