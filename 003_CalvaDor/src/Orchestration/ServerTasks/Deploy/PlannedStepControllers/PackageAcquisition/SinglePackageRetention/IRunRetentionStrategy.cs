/*
 * Declares one asynchronous call that runs a given idempotent Calamari retention command under its
 * execution id and returns an ExecutionOutcome.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;

public interface IRunRetentionStrategy
{
    /// <summary>
    /// Cancellation is passed as an IExecutionCancellation, not a CancellationToken.
    /// </summary>
    Task<ExecutionOutcome> RunRetention(
        PackageRetentionOnMachineTransientAndGuidanceProps props,
        IdempotentCalamariCommand runRetentionCalamariCommand,
        PackageRetentionOnMachineCommandExecutionId executionId,
        IExecutionCancellation executionCancellation);
}
