/*
 * Command carrying uploaded files for one tenant's logo in a space. Its ICommand type arguments
 * pair it with the empty ModifyTenantLogoResponse.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class ModifyTenantLogoCommand : ICommand<ModifyTenantLogoCommand, ModifyTenantLogoResponse>, ISpaceScoped
    {
        protected ModifyTenantLogoCommand()
        {
        }

        public ModifyTenantLogoCommand(TenantId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public TenantId Id { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// The initializer runs for both constructors, so Files starts as an empty, non-null list
        /// ready to add to.
        /// </summary>
        [Optional]
        public IList<FileUploadRequest> Files { get; set; } = new List<FileUploadRequest>();
    }
}
