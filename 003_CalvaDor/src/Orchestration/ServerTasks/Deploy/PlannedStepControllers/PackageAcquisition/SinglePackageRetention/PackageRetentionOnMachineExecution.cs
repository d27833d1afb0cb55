/*
 * Performs the retention work for one machine and tracks when that work ends. StartInternal asks
 * the props' strategy factory for a strategy and lets it run the command under this execution's
 * Id. HandleInternal then turns later succeeded or failed events into a final outcome, but only
 * when the event's command execution id equals Id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    [SuppressMessage("AsyncUsage.CSharp.Naming.WrongMethodAsyncSuffix", "AsyncFixer04:Fire-and-forget async-void methods")]
    public class PackageRetentionOnMachineExecution
        : CompletableGenericExecution<PackageRetentionOnMachineTransientAndGuidanceProps>
    {
        public PackageRetentionOnMachineExecution(PackageRetentionOnMachineCommandExecutionId id)
        {
            Id = id;
        }

        public byte[]? DataVersion { get; private set; }

        public PackageRetentionOnMachineCommandExecutionId Id { get; private set; }

        /// <summary>
        /// Each new execution gets a new command execution id. The event-based path puts this id
        /// into the side effect message and expects it back in the result event.
        /// </summary>
        public static PackageRetentionOnMachineExecution Create()
        {
            return new PackageRetentionOnMachineExecution(
                new PackageRetentionOnMachineCommandExecutionId()
            );
        }

        protected override async Task<ExecutionOutcome> StartInternal(PackageRetentionOnMachineTransientAndGuidanceProps props, IExecutionCancellation executionCancellation)
        {
            // The strategy's outcome is returned unchanged. A strategy that finishes inline
            // completes or fails the execution here, while one that sends a message leaves it
            // Executing.
            return await props.RunRetentionStrategyFactory.Create().RunRetention(props, props.IdempotentCalamariCommand, Id, executionCancellation);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(
            PackageRetentionOnMachineTransientAndGuidanceProps props,
            NServiceBus.IMessage message,
            IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            // Events for other executions leave this one Executing. If Id is X, a succeeded event
            // carrying X completes it and one carrying Y returns Executing. A failed event
            // carrying X becomes Failed with its mapped error.
            return message switch
            {
                RunPackageRetentionOnMachineSucceededEvent successEvent when Id.Value == successEvent.PackageRetentionOnMachineCommandExecutionId.Value => ExecutionOutcome.Complete(),
                RunPackageRetentionOnMachineSucceededEvent => ExecutionOutcome.Executing(),
                RunPackageRetentionOnMachineFailedEvent failedEvent when Id.Value == failedEvent.PackageRetentionOnMachineCommandExecutionId.Value => ExecutionOutcome.Failed(MapFromKnownExecutionErrorDtoToKnownExecutionError.Map(failedEvent.Exception)),
                RunPackageRetentionOnMachineFailedEvent => ExecutionOutcome.Executing(),
                _ => ExecutionOutcome.Executing()
            };
        }
    }
}
