/*
 * Carries a batch of TenantCommonVariablePayload items to apply to one tenant's common variables
 * in a space. Its ICommand type arguments pair it with ModifyCommonVariablesByTenantIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyCommonVariablesByTenantIdCommand : ICommand<ModifyCommonVariablesByTenantIdCommand, ModifyCommonVariablesByTenantIdResponse>, ISpaceScoped
    {
        /// <summary>
        /// Leaves TenantId and SpaceId null and Variables unset until they are assigned.
        /// </summary>
        protected ModifyCommonVariablesByTenantIdCommand()
        {
        }

        public ModifyCommonVariablesByTenantIdCommand(TenantId tenantId, SpaceId spaceId, TenantCommonVariablePayload[] variables)
        {
            TenantId = tenantId;
            SpaceId = spaceId;
            Variables = variables;
        }

        [Required]
        public TenantId TenantId { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public TenantCommonVariablePayload[] Variables { get; set; }

        /// <summary>
        /// Not a constructor argument, so it stays null unless the caller sets it.
        /// </summary>
        [Optional]
        public string? ConcurrencyToken { get; set; }
    }
}
