/*
 * Declares two internal command shapes with the same six read-write members: space, optional
 * project, version, steps, last snapshot id and change description. They differ only in the
 * element type of Steps: DeploymentStepResource in the first form and ProcessElementResource in
 * the V2 form.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts
{
    interface IModifyDeploymentProcessCommand
    {
        SpaceId SpaceId { get; set; }
        ProjectId? ProjectId { get; set; }
        int Version { get; set; }
        IList<DeploymentStepResource> Steps { get; set; }
        string LastSnapshotId { get; set; }
        string? ChangeDescription { get; set; }
    }

    interface IModifyDeploymentProcessCommandV2
    {
        SpaceId SpaceId { get; set; }
        ProjectId? ProjectId { get; set; }
        int Version { get; set; }
        IList<ProcessElementResource> Steps { get; set; }
        string LastSnapshotId { get; set; }
        string? ChangeDescription { get; set; }
    }
}
