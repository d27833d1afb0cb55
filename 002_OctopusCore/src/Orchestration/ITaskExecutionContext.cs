/*
 * Carries the identifiers a server task runs under (task, project, space, environment, action,
 * tenant and target machine), together with the sensitive values in play.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Orchestration;

public interface ITaskExecutionContext
{
    ServerTaskId ServerTaskId { get; }
    ProjectId ProjectId { get; }
    SpaceId SpaceId { get; }
    DeploymentEnvironmentId EnvironmentId { get; }
    DeploymentActionId ActionId { get; }
    TenantId TenantId { get; }
    MachineId TargetId { get; }
    /// <summary>
    /// Sensitive values are held as a SensitiveStringArray rather than as plain strings.
    /// </summary>
    SensitiveStringArray SensitiveValues { get; }
}
