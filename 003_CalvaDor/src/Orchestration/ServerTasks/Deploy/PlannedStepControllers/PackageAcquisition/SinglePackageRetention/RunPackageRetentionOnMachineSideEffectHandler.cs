/*
 * Carries out a RunPackageRetentionOnMachineSideEffect message and reports the result as an event.
 * Handle opens a tracing activity linked to the message headers, calls ExecuteRetentionCommand and
 * publishes the event it returns. ExecuteRetentionCommand maps the machine and Calamari parameter
 * DTOs back to model types, rebuilds the idempotent command and runs it through the integrator. It
 * returns a succeeded event when the command completes and a failed event with the mapped error
 * when the work throws. Both events carry the incoming command execution id, which lets the
 * waiting retention execution match them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Diagnostics;
using static Octopus.Core.Diagnostics.TaskLog;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class RunPackageRetentionOnMachineSideEffectHandler(
        IIdempotentCalamariIntegrator idempotentCalamariIntegrator,
        IEnumerable<ITaskLogAppender> appenders)
        : IHandleSideEffect<RunPackageRetentionOnMachineSideEffect>
    {
        public async Task Handle(RunPackageRetentionOnMachineSideEffect message, NServiceBus.IMessageHandlerContext context)
        {
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle RunPackageRetentionOnMachineSideEffect");
            var @event = await ExecuteRetentionCommand(message, context.CancellationToken);
            await context.Publish(@event);
        }

        async Task<NServiceBus.IEvent> ExecuteRetentionCommand(RunPackageRetentionOnMachineSideEffect message,
            CancellationToken cancellationToken)
        {
            // The task log is keyed by the message's correlation id, so its output goes to the log
            // of the command that requested the work. It is created outside the try block, so a
            // failure here is not turned into a failed event.
            var taskLog = new TaskLogFactory(appenders, new StatelessTaskLogStateProvider()).Create(message.CorrelationId);

            try
            {
                var executionsMachine = MapFromExecutionsMachineDtoToExecutionsMachine.Map(message.Machine);
                var calamariParameters = MapFromCalamariExecutionParametersDtoToCalamariExecutionParameters.Map(message.ExecutionParameters);
                var command = new IdempotentCalamariCommand(message.Name, message.CorrelationId, executionsMachine, calamariParameters);
                await idempotentCalamariIntegrator.ExecuteCommand(command, taskLog, cancellationToken);
                return new RunPackageRetentionOnMachineSucceededEvent(message.ProcessExecutionId, message.StepExecutionId, message.PackageRetentionOnMachineCommandExecutionId);
            }
            catch (Exception e)
            {
                // Any exception thrown in the try block, including one from the DTO mapping or
                // from the command, is reported as a failed event carrying the same ids a success
                // event would.
                var executionErrorDto = KnownExecutionErrorDtoMapper.FromException(e);
                return new RunPackageRetentionOnMachineFailedEvent(message.ProcessExecutionId, message.StepExecutionId, message.PackageRetentionOnMachineCommandExecutionId, executionErrorDto);
            }
        }
    }
}
