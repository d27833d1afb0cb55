/*
 * Runs package retention by emitting a message instead of doing the work inline. RunRetention maps
 * the command's machine and Calamari parameters to DTOs and wraps them, with the process, step and
 * execution ids, in a RunPackageRetentionOnMachineSideEffect. It returns an Executing outcome
 * carrying that message. The side effect handler later runs the command and publishes an event
 * that the retention execution matches on executionId.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    public class EventBasedRunRetentionStrategy : IRunRetentionStrategy
    {
        public async Task<ExecutionOutcome> RunRetention(
            PackageRetentionOnMachineTransientAndGuidanceProps props,
            IdempotentCalamariCommand command,
            CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.PackageRetentionOnMachineCommandExecutionId executionId,
            IExecutionCancellation executionCancellation)
        {
            // The awaited task is already complete, so the rest of the method runs synchronously.
            await Task.CompletedTask;
            using var activity = ExecutionsActivitySources.Packages.StartActivity("EventBasedRunRetentionStrategy.RunRetention");

            var machine = MapFromExecutionsMachineToExecutionsMachineDto.Map(command.Machine);
            var calamariParameters = MapFromCalamariExecutionParametersToCalamariExecutionParametersDto.Map(command.ExecutionParameters);
            var sideEffect = new RunPackageRetentionOnMachineSideEffect(
                props.ProcessExecutionId,
                props.StepExecutionId,
                executionId,
                command.Name,
                machine,
                calamariParameters,
                command.CorrelationId
            );
            // The outcome is Executing, not Complete: the retention execution only finishes when a
            // succeeded or failed event with the same executionId arrives.
            return ExecutionOutcome.Executing().WithMessages(sideEffect);
        }
    }
}
