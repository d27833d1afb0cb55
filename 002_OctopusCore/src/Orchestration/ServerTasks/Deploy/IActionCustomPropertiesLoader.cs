/*
 * Loads custom execution properties for the action types a loader declares, scoped by space,
 * project, environment and tenant.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

//This interface is an extension point
public interface IActionCustomPropertiesLoader
{
    /// <summary>
    /// These are the action types this loader applies to; as a collection, it lets one loader cover
    /// several types.
    /// </summary>
    IReadOnlyCollection<string> ActionTypes { get; }

    /// <summary>
    /// Builds the custom-properties DTO asynchronously for one combination of space, project,
    /// environment and tenant.
    /// </summary>
    Task<ExecutionActionCustomPropertiesDto> Load(SpaceId spaceId,
                                                  ProjectId projectId,
                                                  DeploymentEnvironmentId environmentId,
                                                  TenantId tenantId,
                                                  CancellationToken cancellationToken);
}
