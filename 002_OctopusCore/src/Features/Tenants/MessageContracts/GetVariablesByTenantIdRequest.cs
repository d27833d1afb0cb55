/*
 * Asks for one tenant's variables within a space; the IRequest type arguments pair it with
 * GetVariablesByTenantIdResponse, and ISpaceScoped exposes the SpaceId it carries.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class GetVariablesByTenantIdRequest : IRequest<GetVariablesByTenantIdRequest, GetVariablesByTenantIdResponse>, ISpaceScoped
    {
        /// <summary>
        /// Leaves Id and SpaceId null, so a request built this way is only complete once both are
        /// assigned.
        /// </summary>
        protected GetVariablesByTenantIdRequest()
        {
        }

        public GetVariablesByTenantIdRequest(TenantId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public TenantId Id { get; set; } = null!;

        [Required]
        public SpaceId SpaceId { get; set; } = null!;
    }
}
