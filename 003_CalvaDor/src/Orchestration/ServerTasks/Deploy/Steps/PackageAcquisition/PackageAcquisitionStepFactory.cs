/*
 * Builds the planned step that acquires packages, giving it a fixed step id and the caller's name,
 * condition and start trigger.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.PackageAcquisition
{
    public class PackageAcquisitionStepFactory : IPackageAcquisitionStepFactory
    {
        private readonly ITaskLogFactory taskLogFactory;
        private readonly ITaskLogStackFactory taskLogStackFactory;

        public PackageAcquisitionStepFactory(
            ITaskLogFactory taskLogFactory,
            ITaskLogStackFactory taskLogStackFactory)
        {
            this.taskLogFactory = taskLogFactory;
            this.taskLogStackFactory = taskLogStackFactory;
        }

        public PlannedStep CreatePackageAcquisitionStep(
            string blockName,
            string name,
            ExecutionStepStartTrigger trigger,
            ExecutionStepCondition condition)
        {
            // The current task log is peeked now, while the plan is built, and captured by the
            // lambda below. Reading it later would pick up whichever log is on top of the stack at
            // that time.
            var taskLog = taskLogStackFactory.PeekTaskLog();
            // The lambda is deferred: the future log block is only planned when PlannedStep
            // invokes it, and its correlation id is converted to the service-bus type.
            return new PlannedStep(() => taskLogFactory.PlanFutureBlock(taskLog, blockName).CorrelationId.ToCorrelationId())
            {
                StepId = "Octopus.AcquirePackages",
                Name = name,
                Condition = condition,
                StartTrigger = trigger
            };
        }
    }
}
