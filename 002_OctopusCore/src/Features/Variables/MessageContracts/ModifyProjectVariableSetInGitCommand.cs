/*
 * Git counterpart of the database modify command. It carries the same variables, scope values,
 * optional version and change description, plus a required Git ref, and is answered by an empty
 * ModifyProjectVariableSetInGitResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class ModifyProjectVariableSetInGitCommand: IModifyProjectVariableSetCommand, ICommand<ModifyProjectVariableSetInGitCommand, ModifyProjectVariableSetInGitResponse>
    {
        protected ModifyProjectVariableSetInGitCommand() {
        }
        
        /// <summary>
        /// Unlike the database command's constructor, this one also takes the Git ref. Version and
        /// ChangeDescription are not parameters and stay null until set.
        /// </summary>
        public ModifyProjectVariableSetInGitCommand(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, IList<VariableResource> variables, VariableScopeValues scopeValues)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            GitRef = gitRef;
            Variables = variables;
            ScopeValues = scopeValues;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        
        [Required]
        public ProjectId ProjectId { get; set; } = null!;
        
        [Required]
        public GitUnknownRef GitRef { get; set; } = null!;
        
        [Optional]
        public int? Version { get; set; }
        
        [Required]
        public IList<VariableResource> Variables { get; set; } = null!;
        
        [Required]
        public VariableScopeValues ScopeValues { get; set; } = null!;
        
        [Optional]
        public string? ChangeDescription { get; set; }
    }
}
