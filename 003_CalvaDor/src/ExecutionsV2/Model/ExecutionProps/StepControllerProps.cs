/*
 * Bundles a deployment plan, a task log factory, a tag tester factory and resilience settings into
 * one immutable value.
 */
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    /// <summary>
    /// Positional record, so two instances are equal when all four members are equal.
    /// </summary>
    public record StepControllerProps(
        ExecutionPlan DeploymentPlan,
        ITaskLogFactory TaskLogFactory,
        BaseTagTesterFactory TagTesterFactory,
        ResilientStepControllerProps ResilientStepControllerProps);
}
