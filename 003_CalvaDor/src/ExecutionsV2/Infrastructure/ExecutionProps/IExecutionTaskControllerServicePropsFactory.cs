/*
 * Declares a factory that builds ExecutionTaskControllerServiceProps from a plan, its planner, a
 * task log factory, tenant tags and process execution props. The ExecutionPlan alias pins the plan
 * to the orchestration deploy type.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using Octopus.Variables;
using ExecutionPlan = CalvaDor.Orchestration.ServerTasks.Deploy.ExecutionPlan;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public interface IExecutionTaskControllerServicePropsFactory
    {
        ExecutionTaskControllerServiceProps Create(
            ExecutionPlan plan,
            BaseExecutionPlanner planner,
            ITaskLogFactory taskLogFactory,
            IReadOnlyCollection<TenantTag> tags,
            ProcessExecutionProps forResilientOnlyProcessExecutionProps);
    }
}
