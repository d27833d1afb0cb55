/*
 * Wraps one idempotent Calamari retention command as an item of a parallel foreach. Start builds a
 * chain of executions: a transient error detection layer around a guidance layer around a
 * PackageRetentionOnMachineExecution. It stores the outer layer and starts it, and Handle passes
 * each message down that same stored chain. Both calls rebuild the per-machine props from the
 * shared PackageRetentionProps and the stored command, so every layer sees the same command,
 * correlation id and machine.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    public class OctoParallelForPackageRetentionExecution
        : IOctoParallelExecution<PackageRetentionProps>
    {
        public OctoParallelForPackageRetentionExecution(
            OctoParallelForPackageRetentionExecutionId id,
            IdempotentCalamariCommand idempotentCalamariCommand)
        {
            Id = id;
            IdempotentCalamariCommand = idempotentCalamariCommand;
        }

        public OctoParallelForPackageRetentionExecutionId Id { get; private set; }
        public string OctoParallelExecutionId => Id.Value;

        /// <summary>
        /// The parallel correlation id is read from the command, so it matches the correlation id
        /// used for the command's task log and its side effect messages.
        /// </summary>
        public CorrelationId OctoParallelCorrelationId => IdempotentCalamariCommand.CorrelationId;

        public byte[]? DataVersion { get; private set; }

        public TransientErrorDetectionForPackageRetentionExecution? TransientErrorDetectionExecution { get; private set; }
        public IdempotentCalamariCommand IdempotentCalamariCommand { get; private set; }

        /// <summary>
        /// Create gives each wrapped command a newly constructed execution id.
        /// </summary>
        public static OctoParallelForPackageRetentionExecution Create(IdempotentCalamariCommand idempotentCalamariCommand)
        {
            return new OctoParallelForPackageRetentionExecution(
                new OctoParallelForPackageRetentionExecutionId(),
                idempotentCalamariCommand
            );
        }

        public bool ShouldHandleMessage(NServiceBus.IMessage message)
        {
            // OctoParallelForPackageRetentionExecution always delegates every message to its single inner execution these are responsible for further filtering
            return true;
        }

        public async Task<ExecutionOutcome> Start(PackageRetentionProps props, IExecutionCancellation executionCancellation)
        {
            using var activity = ExecutionsActivitySources.Packages.StartActivity("OctoParallelForPackageRetentionExecution.Start");

            // The layers are built inside out, so the layer stored and driven by this class is the
            // outermost transient error detection one.
            var executor = PackageRetentionOnMachineExecution.Create();
            var transientAndGuidanceProps = CreateProps(props, IdempotentCalamariCommand);
            var innerExecution = new GuidanceForPackageRetentionExecution(new GuidanceExecutionId(), executor);

            TransientErrorDetectionExecution = new TransientErrorDetectionForPackageRetentionExecution(new TransientErrorDetectionExecutionId(), innerExecution);
            return await TransientErrorDetectionExecution.Start(transientAndGuidanceProps, executionCancellation);
        }

        /// <summary>
        /// Handle depends on Start having run first on this instance, because
        /// TransientErrorDetectionExecution is only assigned there.
        /// </summary>
        public async Task<ExecutionOutcome> Handle(PackageRetentionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
        {
            var transientAndGuidanceProps = CreateProps(props, IdempotentCalamariCommand);
            return await TransientErrorDetectionExecution!.Handle(transientAndGuidanceProps, message, executionCancellation);
        }

        static PackageRetentionOnMachineTransientAndGuidanceProps CreateProps(
            PackageRetentionProps props,
            IdempotentCalamariCommand command)
        {
            // The task log passed to the guidance exclude callback is created from the command's
            // correlation id, the same id used as the props' correlation id. The description names
            // the target machine; for example, a machine named web-01 gives "Run package retention
            // on web-01".
            return new PackageRetentionOnMachineTransientAndGuidanceProps(
                props.ExecutionPlan,
                props.Planner,
                props.Step,
                props.TaskLogFactory,
                props.TransientErrorDetectionExecutor,
                props.TransientErrorDetectedHandler,
                props.Clock,
                command,
                command.CorrelationId,
                (command.Machine as Octopus.Core.ExecutionsV2.Machines.ExecutionsDeploymentTarget)!,
                props.ServerTaskId,
                props.SpaceId,
                props.GuidanceIsEnabled,
                props.Planner.GetGuidanceExcludeCallback(command.Machine.Name, command.Machine.Id, props.TaskLogFactory.Create(command.CorrelationId)),
                props.GuidanceInterruptionExecutionFactory,
                props.RunRetentionStrategyFactory,
                props.ProcessExecutionId,
                props.StepExecutionId,
                $"Run package retention on {command.Machine.Name}",
                false,
                props.GuidanceRelatedDocumentIds,
                props.Logger
            );
        }
    }
}
