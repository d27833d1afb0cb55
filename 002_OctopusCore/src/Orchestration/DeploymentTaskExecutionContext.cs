/*
 * Holds the identifiers for one deployment's task execution as an ITaskExecutionContext, so that
 * code such as IConvertServiceMessageToCommand.Convert can be given them. It holds the deployment,
 * server task, project, space, environment, action, tenant and target machine, together with the
 * sensitive values. Each value is set once in the constructor and exposed through a get-only
 * property, so no property can be reassigned after the context is built.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Orchestration
{
    public class DeploymentTaskExecutionContext : ITaskExecutionContext
    {
        /// <summary>
        /// Arguments are stored without null or validity checks, so the caller decides what to pass
        /// for an id that does not apply to a given execution.
        /// </summary>
        public DeploymentTaskExecutionContext(DeploymentId deploymentId,
                                              ServerTaskId serverTaskId,
                                              ProjectId projectId,
                                              DeploymentEnvironmentId environmentId,
                                              DeploymentActionId actionId,
                                              TenantId tenantId,
                                              MachineId targetId,
                                              SpaceId spaceId,
                                              SensitiveStringArray sensitiveValues)
        {
            DeploymentId = deploymentId;
            ServerTaskId = serverTaskId;
            ProjectId = projectId;
            // The properties are assigned in a different order from the parameters, but this has
            // no effect because each assignment is independent.
            SpaceId = spaceId;
            EnvironmentId = environmentId;
            ActionId = actionId;
            TenantId = tenantId;
            TargetId = targetId;
            SensitiveValues = sensitiveValues;
        }
        
        public DeploymentId DeploymentId { get; }
        public ServerTaskId ServerTaskId { get; }
        public ProjectId ProjectId { get; }
        public SpaceId SpaceId { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        public DeploymentActionId ActionId { get; }
        public TenantId TenantId { get; }
        public MachineId TargetId { get; }
        /// <summary>
        /// The sensitive values are carried alongside the ids, and this class does nothing with
        /// them beyond exposing them.
        /// </summary>
        public SensitiveStringArray SensitiveValues { get; }
    }
}
