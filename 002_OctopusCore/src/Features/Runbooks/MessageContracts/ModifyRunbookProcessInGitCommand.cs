/*
 * Extends RunbookProcessResource with the Git ref and an optional change description, so that a
 * runbook process stored in Git can be modified. It has only one constructor, which takes the
 * process identity, version, steps and ref.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ModifyRunbookProcessInGitCommand : RunbookProcessResource, ICommand<ModifyRunbookProcessInGitCommand, ModifyRunbookProcessInGitResponse>, ISpaceScoped
    {
        public ModifyRunbookProcessInGitCommand(string id, SpaceId spaceId, ProjectId projectId, int version, IList<DeploymentStepResource> steps, GitUnknownRef gitRef)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            Version = version;
            // A null steps argument becomes an empty list, so Steps is never null once
            // construction finishes. A non-null list is stored as given.
            Steps = steps ?? new List<DeploymentStepResource>();
            GitRef = gitRef;
        }

        [Required]
        public GitUnknownRef GitRef { get; set; }
        
        [Optional]
        public string ChangeDescription { get; set; }
    }
}
