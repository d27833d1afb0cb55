/*
 * Command contract that replaces the steps of a database-stored project's deployment process. The
 * change is guarded by the process version the client last read.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class ModifyDeploymentProcessV2BffInDatabaseCommand : IModifyDeploymentProcessV2BffCommand,
                                                             ICommand<ModifyDeploymentProcessV2BffInDatabaseCommand, ModifyDeploymentProcessV2BffInDatabaseResponse>,
                                                             ICommandMessageContract
{
    protected ModifyDeploymentProcessV2BffInDatabaseCommand()
    {
    }

    public ModifyDeploymentProcessV2BffInDatabaseCommand(SpaceId spaceId, ProjectId projectId, int version, IList<DeploymentStepResource> steps)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
        // A null steps list becomes an empty list, so Steps is never null after this constructor.
        Steps = steps ?? new List<DeploymentStepResource>();
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ProjectId ProjectId { get; set; }
    /// <summary>
    /// This must equal the stored process Version, or the handler throws
    /// ProcessVersionIsOutdatedException and changes nothing.
    /// </summary>
    [Required] public int Version { get; set; }
    [Required] public IList<DeploymentStepResource> Steps { get; set; } = new List<DeploymentStepResource>();

    [Optional] public string? LastSnapshotId { get; set; }

    /// <summary>
    /// The database route of the handler never reads this. Only the Git route uses it, as the
    /// commit message.
    /// </summary>
    [Optional] public string? ChangeDescription { get; set; }
}
