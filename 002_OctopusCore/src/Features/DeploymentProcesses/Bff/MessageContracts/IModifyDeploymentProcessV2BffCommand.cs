/*
 * Common shape of BFF commands that modify a deployment process: the space and project, a version,
 * the list of steps, and an optional snapshot id and change description.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

internal interface IModifyDeploymentProcessV2BffCommand
{
    SpaceId SpaceId { get; set; }
    ProjectId ProjectId { get; set; }
    int Version { get; set; }
    IList<DeploymentStepResource> Steps { get; set; }
    string? LastSnapshotId { get; set; }
    string? ChangeDescription { get; set; }
}
