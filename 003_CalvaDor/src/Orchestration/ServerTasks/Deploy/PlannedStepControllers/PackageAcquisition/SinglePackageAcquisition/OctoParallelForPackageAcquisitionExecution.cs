/*
 * Runs the acquisition of one task plan as a branch of a parallel execution. Start finds its plan
 * in the props by AcquisitionTaskPlanExecutionId, builds transient props from it and creates a
 * chain of executions. In that chain a transient-error-detection execution wraps a guidance
 * execution, which wraps a new single-package execution; Start then starts that outer execution.
 * Handle rebuilds the same props for each message and forwards the message to the stored outer
 * execution, so Start must run first to set TransientErrorDetectionExecution.
 */
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition
{
    public class OctoParallelForPackageAcquisitionExecution :
        IOctoParallelExecution<PackageAcquisitionSinglePackageProps>
    {
        public OctoParallelForPackageAcquisitionSinglePackageExecutionId Id { get; private set; }
        /// <summary>
        /// Exposes the typed id's Value as the string id that the parallel-execution interface
        /// works with.
        /// </summary>
        public string OctoParallelExecutionId => Id.Value;
        public CorrelationId OctoParallelCorrelationId { get; private set; }
        public byte[] DataVersion { get; private set; } = null!;
        public AcquisitionTaskPlanExecutionId AcquisitionTaskPlanExecutionId { get; private set; }
        /// <summary>
        /// Stays null until Start assigns it; Handle dereferences it directly.
        /// </summary>
        public TransientErrorDetectionForPackageAcquisitionExecution TransientErrorDetectionExecution { get; private set; } = null!;

        public OctoParallelForPackageAcquisitionExecution(OctoParallelForPackageAcquisitionSinglePackageExecutionId id, AcquisitionTaskPlanExecutionId acquisitionTaskPlanExecutionId, CorrelationId octoParallelCorrelationId)
        {
            Id = id;
            AcquisitionTaskPlanExecutionId = acquisitionTaskPlanExecutionId;
            OctoParallelCorrelationId = octoParallelCorrelationId;
        }

        /// <summary>
        /// Accepts every message, so filtering is left to the wrapped executions.
        /// </summary>
        public bool ShouldHandleMessage(IMessage message)
        {
            return true;
        }

        public async Task<ExecutionOutcome> Start(
            PackageAcquisitionSinglePackageProps singlePackageProps,
            IExecutionCancellation executionCancellation)
        {
            using var activity = ExecutionsActivitySources.Packages.StartActivity("OctoParallelForPackageAcquisitionExecution.Start");
            // First throws if no plan has this id, so the props must contain the plan this
            // execution was created for.
            var acquisitionTaskPlanExecution = singlePackageProps.AcquisitionTaskPlans
                .First(x => x.Id == AcquisitionTaskPlanExecutionId);

            // Null unless the work item is a MachinePackageAcquisitionTaskPlan; deploymentTarget
            // is also null when the machine is some other ExecutionsMachine type.
            var machine =
                (acquisitionTaskPlanExecution.AcquisitionTaskPlan.WorkItem as MachinePackageAcquisitionTaskPlan)?.RequiredOnMachine.DestinationMachine;
            var deploymentTarget = machine as ExecutionsDeploymentTarget;
            var transientProps = CreateProps(singlePackageProps, acquisitionTaskPlanExecution, deploymentTarget, machine);

            var packageAcquisitionSinglePackageExecution =
                new PackageAcquisitionSinglePackageExecution(
                    new PackageAcquisitionSinglePackageExecutionId(),
                    AcquisitionTaskPlanExecutionId);
            var guidanceForPackageAcquisitionExecution = new GuidanceForPackageAcquisitionExecution(new GuidanceExecutionId(), packageAcquisitionSinglePackageExecution);

            // Kept in a property because Handle later sends messages to this same instance, not to
            // a new one.
            TransientErrorDetectionExecution = new TransientErrorDetectionForPackageAcquisitionExecution(
                new TransientErrorDetectionExecutionId(),
                guidanceForPackageAcquisitionExecution);

            return await TransientErrorDetectionExecution.Start(transientProps, executionCancellation);
        }

        /// <summary>
        /// Copies the shared props and adds what is specific to this plan: its correlation id, the
        /// deployment target, a guidance exclude callback and a work description.
        /// </summary>
        private static PackageAcquisitionSinglePackageTransientAndGuidanceProps CreateProps(
            PackageAcquisitionSinglePackageProps singlePackageProps,
            AcquisitionTaskPlanExecution acquisitionTaskPlanExecution,
            ExecutionsDeploymentTarget deploymentTarget,
            ExecutionsMachine machine)
        {
            // For a plan whose work item names dependency X this gives "Acquire package X";
            // without a work item the text is just "Acquire package".
            var workDescription = acquisitionTaskPlanExecution.AcquisitionTaskPlan.WorkItem != null
                ? $"Acquire package {acquisitionTaskPlanExecution.AcquisitionTaskPlan.WorkItem.DependencyIdentity}"
                : "Acquire package";
            return new PackageAcquisitionSinglePackageTransientAndGuidanceProps(
                singlePackageProps.ExecutionPlan,
                singlePackageProps.Planner,
                singlePackageProps.Step,
                singlePackageProps.TaskLogFactory,
                singlePackageProps.TransientErrorDetectionExecutor,
                singlePackageProps.TransientErrorDetectedHandler,
                singlePackageProps.Clock,
                singlePackageProps.AcquisitionTaskPlans,
                acquisitionTaskPlanExecution.AcquisitionTaskPlan.CorrelationId,
                deploymentTarget,
                singlePackageProps.ServerTaskId,
                singlePackageProps.SpaceId,
                singlePackageProps.GuidanceRelatedDocumentIds,
                singlePackageProps.GuidanceIsEnabled,
                singlePackageProps.Planner.GetGuidanceExcludeCallback(
                    machine?.Name,
                    machine?.Id,
                    singlePackageProps.TaskLogFactory.Create(acquisitionTaskPlanExecution.AcquisitionTaskPlan.CorrelationId)),
                singlePackageProps.GuidanceInterruptionExecutionFactory,
                singlePackageProps.SinglePackageAcquisitionStrategy,
                singlePackageProps.ProcessExecutionId,
                singlePackageProps.StepExecutionId,
                singlePackageProps.PackageCachePolicy,
                singlePackageProps.PackageMemento,
                singlePackageProps.GitResourceMemento,
                singlePackageProps.Logger,
                workDescription
            );
        }

        public async Task<ExecutionOutcome> Handle(PackageAcquisitionSinglePackageProps singlePackageProps,
            IMessage message, IExecutionCancellation executionCancellation)
        {
            // Repeats Start's lookup because the props are rebuilt for each message rather than
            // stored, so Handle sees the current shared props.
            var acquisitionTaskPlanExecution = singlePackageProps.AcquisitionTaskPlans
                .First(x => x.Id == AcquisitionTaskPlanExecutionId);

            var machine =
                (acquisitionTaskPlanExecution.AcquisitionTaskPlan.WorkItem as MachinePackageAcquisitionTaskPlan)?.RequiredOnMachine.DestinationMachine;
            var deploymentTarget = machine as ExecutionsDeploymentTarget;
            var transientProps = CreateProps(singlePackageProps, acquisitionTaskPlanExecution, deploymentTarget, machine);
            return await TransientErrorDetectionExecution
                .Handle(transientProps, message, executionCancellation);
        }
    }
}
