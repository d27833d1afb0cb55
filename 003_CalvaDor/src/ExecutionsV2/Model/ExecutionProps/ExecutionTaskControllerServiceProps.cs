using CalvaDor.ExecutionsV2.Model.Licensing;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    /// <summary>
    /// Bundles the plan, planner and the services a task controller needs so they travel as one
    /// value. Being a record, instances with the same members compare equal, and changes go through
    /// "with" copies.
    /// </summary>
    public record ExecutionTaskControllerServiceProps(
        ExecutionPlan DeploymentPlan,
        BaseExecutionPlanner DeploymentPlanner,
        IDeploymentTargetsReadModel DeploymentTargetsReadModel,
        ITaskLogFactory TaskLogFactory,
        BaseTagTesterFactory TagTesterFactory,
        LicenseCheckerFacade LicenseCheckerFacade,
        ResilientExecutionTaskControllerServiceProps ResilientExecutionTaskControllerServiceProps)
    {
        /// <summary>
        /// What a resilient step controller needs from the process: the plan, the log and tag
        /// tester factories, and the resilient props.
        /// </summary>
        public StepControllerProps CreateStepControllerProps()
            => new(DeploymentPlan, TaskLogFactory, TagTesterFactory, ResilientExecutionTaskControllerServiceProps.CreateResilientStepControllerProps());
    }
}
