/*
 * Command that saves a git-stored runbook process. It adds an unresolved git ref and an optional
 * change description to the runbook process resource it extends.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;

public class ModifyRunbookProcessV2BffInGitCommand : RunbookProcessResource, ICommand<ModifyRunbookProcessV2BffInGitCommand, ModifyRunbookProcessV2BffInGitResponse>,
    ICommandMessageContract
{
    public ModifyRunbookProcessV2BffInGitCommand(string id, SpaceId spaceId, ProjectId projectId, int version, IList<DeploymentStepResource> steps, GitUnknownRef gitRef)
    {
        Id = id;
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
        Steps = steps ?? new List<DeploymentStepResource>();
        GitRef = gitRef;
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }
    
    /// <summary>
    /// When this is null, the handler commits with the message "Update runbook process" instead.
    /// </summary>
    [Optional]
    public string? ChangeDescription { get; set; }
}
