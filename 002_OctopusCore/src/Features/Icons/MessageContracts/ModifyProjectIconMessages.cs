/*
 * Command that sets a project's icon within a space, with an empty response. ValidIconId checks
 * that the icon id exists in the icon loader. The color must be a hash sign followed by exactly
 * six hex digits.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Icons.MessageContracts
{
    [MessageContract]
    public class ModifyProjectIconCommand : ICommand<ModifyProjectIconCommand, ModifyProjectIconResponse>, ISpaceScoped
    {
        /// <summary>
        /// The project is identified by ProjectId, while SpaceId supplies the space scope.
        /// </summary>
        public ModifyProjectIconCommand(SpaceId spaceId, ProjectId projectId, string iconId, string iconColor)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            IconId = iconId;
            IconColor = iconColor;
        }

        protected ModifyProjectIconCommand()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        [ValidIconId]
        public string IconId { get; set; }

        /// <summary>
        /// The anchors reject shorthand such as #FFF and eight-digit forms such as #FFFFFFFF;
        /// letters in either case pass.
        /// </summary>
        [Required]
        [RegularExpression(@"^#[0-9a-fA-F]{6}$", ErrorMessage = @"Color should be in hex format. Example: '#0D80D8'")]
        public string IconColor { get; set; }
    }
    
    [MessageContract]
    public class ModifyProjectIconResponse
    {
    }
}
