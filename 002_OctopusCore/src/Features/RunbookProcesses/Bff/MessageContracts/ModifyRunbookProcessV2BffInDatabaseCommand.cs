/*
 * Command that saves a database-stored runbook process. It is itself a runbook process resource,
 * so the handler reads the steps, version and ids straight from it.
 */
using System.Collections.Generic;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class ModifyRunbookProcessV2BffInDatabaseCommand : RunbookProcessResource, ICommand<ModifyRunbookProcessV2BffInDatabaseCommand, ModifyRunbookProcessV2BffInDatabaseResponse>,
    ICommandMessageContract
{
    public ModifyRunbookProcessV2BffInDatabaseCommand(string id, SpaceId spaceId, ProjectId projectId, int version, IList<DeploymentStepResource> steps)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
        // Null steps become an empty list, so the handler's loop over Steps runs zero times
        // instead of failing.
        Steps = steps ?? new List<DeploymentStepResource>();
    }
}
