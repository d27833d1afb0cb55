/*
 * Runs an email action as a server-side execution that sends a command and then waits for a reply
 * event. The base class builds an EmailCommand from the action's evaluated variables and the ids
 * in DispatcherExecutionProps. The derived class returns that command as an outgoing message on
 * start, then checks each incoming message against its own EmailId to decide whether it has
 * completed, failed or is still running. The EmailId is what links the command to its reply
 * events, so it must not change between start and handle.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class EmailActionHandlerExecutionBase : ServerActionHandlerExecution
    {
        /// <summary>
        /// Carried in the outgoing command and compared with incoming events; the protected setter
        /// lets subclasses change it.
        /// </summary>
        public EmailId EmailId { get; protected set; }

        protected EmailActionHandlerExecutionBase(Guid id, EmailId emailId)
        {
            Id = id;
            EmailId = emailId;
        }

        /// <summary>
        /// Variables are evaluated once, then each email field is read from that dictionary by its
        /// special variable name.
        /// </summary>
        protected EmailCommand CreateCommand(DispatcherExecutionProps props)
        {
            var variables = props.EvaluateVariables();

            // A missing process execution id throws DomainException before any command is built.
            var processExecutionId = props.StepExecutionProps.ProcessExecutionId ?? throw new DomainException("Process execution ID is required.");
            var stepExecutionId = props.StepExecutionId;
            var machineExecutionId = props.MachineExecutionId;
            var taskLogForActionAndTargetCorrelationId = props.TaskLogForActionAndTargetCorrelationId;
            // This log uses the action-and-target correlation id, the same id passed in the
            // command.
            var taskLogForActionAndTarget = props.TaskLogFactory.Create(taskLogForActionAndTargetCorrelationId);

            var subject = variables.Get(SpecialVariables.Action.Email.Subject);
            // Only the body reports variable substitution problems; they become a warning, and the
            // command is still built with whatever body came back.
            var body = variables.Get(SpecialVariables.Action.Email.Body, out var bodyLogMessage);
            if (!string.IsNullOrEmpty(bodyLogMessage))
            {
                taskLogForActionAndTarget.Warn($"Could not replace variables in the email body: {bodyLogMessage}");
            }

            // Read as a flag, unlike the other fields, which stay strings.
            var isHtml = variables.GetFlag(SpecialVariables.Action.Email.IsHtml);

            var to = variables.Get(SpecialVariables.Action.Email.To);
            var toTeamIds = variables.Get(SpecialVariables.Action.Email.ToTeamIds);
            var cc = variables.Get(SpecialVariables.Action.Email.CC);
            var ccTeamIds = variables.Get(SpecialVariables.Action.Email.CCTeamIds);
            var bcc = variables.Get(SpecialVariables.Action.Email.Bcc);
            var bccTeamIds = variables.Get(SpecialVariables.Action.Email.BccTeamIds);
            var priority = variables.Get(SpecialVariables.Action.Email.Priority);

            return new
                EmailCommand(EmailId,
                             processExecutionId,
                             stepExecutionId,
                             machineExecutionId,
                             taskLogForActionAndTargetCorrelationId,
                             subject,
                             body,
                             isHtml,
                             to,
                             toTeamIds,
                             cc,
                             ccTeamIds,
                             bcc,
                             bccTeamIds,
                             priority);
        }
    }

    public class EmailActionHandlerExecution : EmailActionHandlerExecutionBase
    {
        protected EmailActionHandlerExecution(Guid id, EmailId emailId) : base(id, emailId)
        {
        }

        /// <summary>
        /// Each call gets a fresh Guid and a new EmailId, so separate executions do not match each
        /// other's reply events.
        /// </summary>
        public static EmailActionHandlerExecution Create()
        {
            return new EmailActionHandlerExecution(Guid.NewGuid(), new EmailId());
        }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // Lets the method be async with nothing else to await.
            await Task.CompletedTask;

            var command = CreateCommand(props);

            // The outcome stays Executing and carries the command, so the execution waits for a
            // reply event rather than finishing now.
            return ExecutionOutcome
                   .Executing()
                   .WithMessages(command);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;

            // Once completed, any later message just returns Complete again.
            if (IsCompleted)
            {
                return ExecutionOutcome.Complete();
            }

            // An event is accepted only when its EmailId matches this execution's; events for
            // other emails fall through.
            if (message is EmailSendingSucceededServiceBusEvent sendingSucceeded && sendingSucceeded.EmailId == EmailId)
            {
                return ExecutionOutcome.Complete();
            }

            if (message is EmailSendingFailedServiceBusEvent sendingFailed && sendingFailed.EmailId == EmailId)
            {
                // The failure event's error DTO is mapped to a known execution error for the
                // Failed outcome.
                return ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(sendingFailed.Error));
            }

            // Any other message leaves the execution running.
            return ExecutionOutcome.Executing();
        }
    }
}
