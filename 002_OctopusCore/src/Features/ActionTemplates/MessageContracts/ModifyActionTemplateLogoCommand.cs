/*
 * Command contract for replacing an action template's logo in a space, answered with the empty
 * ModifyActionTemplateLogoResponse. The public constructor sets only the space and id; the upload
 * is attached through File.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class ModifyActionTemplateLogoCommand : ICommand<ModifyActionTemplateLogoCommand, ModifyActionTemplateLogoResponse>
    {
        protected ModifyActionTemplateLogoCommand()
        {
        }
        
        public ModifyActionTemplateLogoCommand(SpaceId spaceId, ActionTemplateId id)
        {
            SpaceId = spaceId;
            Id = id;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public ActionTemplateId Id { get; set; }
        
        /// <summary>
        /// Marked optional, so the contract accepts a command with no upload attached.
        /// </summary>
        [Optional]
        public FileUploadRequest File { get; set; }
    }
}
