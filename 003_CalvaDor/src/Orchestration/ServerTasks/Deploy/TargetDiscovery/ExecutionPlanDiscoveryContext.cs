/*
 * Exposes the parts of one execution plan that target discovery needs. Environment, tenant,
 * project and space values are read straight from the plan on each access, with nothing cached.
 * Two lookups give the variables and target roles for a single planned action.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public class ExecutionPlanDiscoveryContext : IExecutionPlanDiscoveryContext
{
    readonly BaseTagTesterFactory tagTesterFactory;
    readonly ExecutionPlan executionPlan;

    public ExecutionPlanDiscoveryContext(BaseTagTesterFactory tagTesterFactory, ExecutionPlan executionPlan)
    {
        this.tagTesterFactory = tagTesterFactory;
        this.executionPlan = executionPlan;
    }

    public DeploymentEnvironmentId EnvironmentId => executionPlan.Environment.Id;
    public DeploymentEnvironmentId? ParentEnvironmentId => executionPlan.Environment.ParentEnvironmentId;
    public string EnvironmentName => executionPlan.Environment.Name;

    public string TenantName => executionPlan.TenantName;
    public ProjectId ProjectId => executionPlan.ProjectId;
    public SpaceId? SpaceId => executionPlan.Execution.SpaceId;

    /// <summary>
    /// Finds the process action whose id matches the planned action, then asks the plan's manifest
    /// for that action's variable definitions, using the tag tester factory. The result may be
    /// null, and callers handle that case.
    /// </summary>
    public VariableDictionary? GetVariablesForPlannedAction(PlannedAction action)
    {
        return executionPlan.Manifest.GetVariableDefinitions(tagTesterFactory, executionPlan.Process.FindAction(action.ActionId));
    }

    public ReferenceCollection GetTargetRoles(PlannedAction action)
    {
        return executionPlan.Process.GetTargetRoles(action.ActionId);
    }
}
