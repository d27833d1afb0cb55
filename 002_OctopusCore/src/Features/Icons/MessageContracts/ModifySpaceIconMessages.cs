/*
 * Command that sets a space's icon, with an empty response. Unlike the project and tenant icon
 * commands, it is system-scoped rather than space-scoped.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Icons.MessageContracts
{
    [MessageContract]
    public class ModifySpaceIconCommand : ICommand<ModifySpaceIconCommand, ModifySpaceIconResponse>, ISystemScoped
    {
        public ModifySpaceIconCommand(SpaceId spaceId, string iconId, string iconColor)
        {
            SpaceId = spaceId;
            IconId = iconId;
            IconColor = iconColor;
        }

        protected ModifySpaceIconCommand()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// ValidIconId checks this against the icon loader's ids.
        /// </summary>
        [Required]
        [ValidIconId]
        public string IconId { get; set; }

        /// <summary>
        /// The same anchored six-digit hex rule as the project and tenant icon commands; #0D80D8
        /// passes and #0D8 fails.
        /// </summary>
        [Required]
        [RegularExpression(@"^#[0-9a-fA-F]{6}$", ErrorMessage = @"Color should be in hex format. Example: '#0D80D8'")]
        public string IconColor { get; set; }
    }
    
    [MessageContract]
    public class ModifySpaceIconResponse
    {
    }
}
