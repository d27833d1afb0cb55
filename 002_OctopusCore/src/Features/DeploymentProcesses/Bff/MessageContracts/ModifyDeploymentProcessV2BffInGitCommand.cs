/*
 * Command contract that replaces the steps of a Git-stored project's deployment process at a given
 * ref. It has the same version guard as the database command, plus a Git ref and a source for the
 * commit message.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class ModifyDeploymentProcessV2BffInGitCommand : IModifyDeploymentProcessV2BffCommand,
                                                        ICommand<ModifyDeploymentProcessV2BffInGitCommand, ModifyDeploymentProcessV2BffInGitResponse>,
                                                        ICommandMessageContract
{
    protected ModifyDeploymentProcessV2BffInGitCommand()
    {
    }

    public ModifyDeploymentProcessV2BffInGitCommand(SpaceId spaceId,
                                                    ProjectId projectId,
                                                    int version,
                                                    IList<DeploymentStepResource> steps,
                                                    GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        Version = version;
        // Null steps become an empty list, which matches the property initializer.
        Steps = steps ?? new List<DeploymentStepResource>();
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public ProjectId ProjectId { get; set; }
    /// <summary>
    /// This is compared with the stored process Version. On a mismatch
    /// ProcessVersionIsOutdatedException is thrown before any change is made.
    /// </summary>
    [Required] public int Version { get; set; }
    [Required] public IList<DeploymentStepResource> Steps { get; set; } = new List<DeploymentStepResource>();

    [Optional] public string? LastSnapshotId { get; set; }

    /// <summary>
    /// This becomes the commit message when it has non-whitespace text. Otherwise the handler falls
    /// back to "Update deployment process".
    /// </summary>
    [Optional] public string? ChangeDescription { get; set; }

    /// <summary>
    /// The handler resolves this ref only after confirming that the project is stored in Git.
    /// </summary>
    [Required] public GitUnknownRef GitRef { get; set; }
}
