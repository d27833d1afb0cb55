/*
 * Command to set one tenant's logo in a space from a single FileUploadRequest, answered by the
 * empty SetTenantLogoResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class SetTenantLogoCommand : ICommand<SetTenantLogoCommand, SetTenantLogoResponse>
    {
        /// <summary>
        /// Leaves Id, Logo and SpaceId null until they are assigned.
        /// </summary>
        protected SetTenantLogoCommand()
        {
        }

        public SetTenantLogoCommand(TenantId id, FileUploadRequest logo, SpaceId spaceId)
        {
            Id = id;
            Logo = logo;
            SpaceId = spaceId;
        }

        [Required]
        public TenantId Id { get; set; } = null!;

        [Required]
        public FileUploadRequest Logo { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;
    }
}
