/*
 * Gives target discovery the context of one execution plan: environment and parent environment
 * ids, environment and tenant names, and project and space ids, plus lookups for variables and
 * target roles.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface IExecutionPlanDiscoveryContext
    {
        DeploymentEnvironmentId EnvironmentId { get; }
        DeploymentEnvironmentId ParentEnvironmentId { get; }
        string EnvironmentName { get; }
        string TenantName { get; }
        ProjectId ProjectId { get; }
        SpaceId SpaceId { get; }
        /// <summary>
        /// Variables and roles are looked up per PlannedAction, not once for the whole plan.
        /// </summary>
        VariableDictionary GetVariablesForPlannedAction(PlannedAction action);
        ReferenceCollection GetTargetRoles(PlannedAction action);
    }
}
