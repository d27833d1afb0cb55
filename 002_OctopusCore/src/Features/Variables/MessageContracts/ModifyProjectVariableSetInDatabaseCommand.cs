/*
 * Command carrying the full variable list and scope values for a project stored in the database,
 * answered by an empty ModifyProjectVariableSetInDatabaseResponse. Unlike the request types, it
 * does not implement ISpaceScoped, though it carries a SpaceId.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class ModifyProjectVariableSetInDatabaseCommand: IModifyProjectVariableSetCommand, ICommand<ModifyProjectVariableSetInDatabaseCommand, ModifyProjectVariableSetInDatabaseResponse>
    {
        protected ModifyProjectVariableSetInDatabaseCommand() {
        }
        
        /// <summary>
        /// Version and ChangeDescription are not parameters here and stay null unless they are set
        /// afterwards.
        /// </summary>
        public ModifyProjectVariableSetInDatabaseCommand(SpaceId spaceId, ProjectId projectId, IList<VariableResource> variables, VariableScopeValues scopeValues)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Variables = variables;
            ScopeValues = scopeValues;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        
        [Required]
        public ProjectId ProjectId { get; set; } = null!;
        
        /// <summary>
        /// Nullable and optional; null when the caller leaves it unset.
        /// </summary>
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
