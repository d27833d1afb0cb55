/*
 * The V2 counterpart of the Git process command. It builds on RunbookProcessV2Resource, whose
 * steps are ProcessElementResource items, and adds the Git ref and an optional change description.
 * Like the other V2 contracts it is marked Experimental.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [Experimental]
    [MessageContract]
    public class ModifyRunbookProcessInGitCommandV2 : RunbookProcessV2Resource, ICommand<ModifyRunbookProcessInGitCommandV2, ModifyRunbookProcessInGitResponseV2>, ISpaceScoped
    {
        public ModifyRunbookProcessInGitCommandV2(string id, SpaceId spaceId, ProjectId projectId, int version, IList<ProcessElementResource> steps, GitUnknownRef gitRef)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            Version = version;
            // A null steps argument becomes an empty list of ProcessElementResource, so Steps is
            // never null after construction.
            Steps = steps ?? new List<ProcessElementResource>();
            GitRef = gitRef;
        }

        [Required]
        public GitUnknownRef GitRef { get; set; }
        
        [Optional]
        public string ChangeDescription { get; set; }
    }
}
