/*
 * Carries what a machine execution needs: its step execution id, the step's props and the planned
 * step.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using ExecutionSlotProcessor = CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public record MachineExecutionProps(StepExecutionId StepExecutionId, StepExecutionProps StepExecutionProps, PlannedStep PlannedStep)
    {
        /// <summary>
        /// These four members read through to StepExecutionProps instead of holding copies, so they
        /// always match the step props this record was built with.
        /// </summary>
        public ITaskLogFactory TaskLogFactory => StepExecutionProps.TaskLogFactory;

        public ExecutionPlan DeploymentPlan => StepExecutionProps.DeploymentPlan;

        public BaseExecutionPlanner DeploymentPlanner => StepExecutionProps.DeploymentPlanner;

        public ExecutionSlotProcessor.IExecutionSlotProcessor SlotProcessor => StepExecutionProps.SlotProcessor;
    }
}
