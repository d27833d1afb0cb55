/*
 * Command that sets a tenant's icon within a space, with an empty response. ValidIconId checks the
 * icon id against the icon loader. The color must be a hash sign followed by exactly six hex
 * digits.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Icons.MessageContracts
{
    [MessageContract]
    public class ModifyTenantIconCommand : ICommand<ModifyTenantIconCommand, ModifyTenantIconResponse>, ISpaceScoped
    {
        /// <summary>
        /// The tenant is identified by TenantId, while SpaceId supplies the space scope.
        /// </summary>
        public ModifyTenantIconCommand(SpaceId spaceId, TenantId tenantId, string iconId, string iconColor)
        {
            SpaceId = spaceId;
            TenantId = tenantId;
            IconId = iconId;
            IconColor = iconColor;
        }

        protected ModifyTenantIconCommand()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public TenantId TenantId { get; set; }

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
    public class ModifyTenantIconResponse
    {
    }
}
