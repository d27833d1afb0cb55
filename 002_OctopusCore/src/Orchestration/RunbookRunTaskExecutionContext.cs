using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Orchestration
{
    /// <summary>
    /// Runbook counterpart of the deployment context; it carries the same identifiers except that
    /// the run id replaces the deployment id.
    /// </summary>
    public class RunbookRunTaskExecutionContext : ITaskExecutionContext
    {
        public RunbookRunTaskExecutionContext(RunbookRunId runbookRunId,
                                              ServerTaskId serverTaskId,
                                              ProjectId projectId,
                                              DeploymentEnvironmentId environmentId,
                                              DeploymentActionId actionId,
                                              TenantId tenantId,
                                              MachineId targetId,
                                              SpaceId spaceId,
                                              SensitiveStringArray sensitiveValues)
        {
            RunbookRunId = runbookRunId;
            ServerTaskId = serverTaskId;
            ProjectId = projectId;
            SpaceId = spaceId;
            EnvironmentId = environmentId;
            ActionId = actionId;
            TenantId = tenantId;
            TargetId = targetId;
            // Stored as given; nothing here checks or copies these values.
            SensitiveValues = sensitiveValues;
        }
        
        public RunbookRunId RunbookRunId { get; }
        public ServerTaskId ServerTaskId { get; }
        public ProjectId ProjectId { get; }
        public SpaceId SpaceId { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        public DeploymentActionId ActionId { get; }
        public TenantId TenantId { get; }
        public MachineId TargetId { get; }
        public SensitiveStringArray SensitiveValues { get; }
    }
}
