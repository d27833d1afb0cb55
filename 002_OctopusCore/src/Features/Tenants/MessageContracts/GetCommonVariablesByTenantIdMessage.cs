/*
 * Declares a request for the common variables of one tenant within a space, and the response it
 * expects, tied together through IRequest. The response echoes the TenantId next to the variable
 * array. It can also carry the missing variables, which neither constructor fills in.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Tenants.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class GetCommonVariablesByTenantIdRequest : IRequest<GetCommonVariablesByTenantIdRequest, GetCommonVariablesByTenantIdResponse>, ISpaceScoped
    {
        protected GetCommonVariablesByTenantIdRequest()
        {
        }

        public GetCommonVariablesByTenantIdRequest(TenantId tenantId, SpaceId spaceId)
        {
            TenantId = tenantId;
            SpaceId = spaceId;
        }

        [Required]
        public TenantId TenantId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
                
        /// <summary>
        /// This is a plain bool with no initializer, so it is false unless the caller sets it to
        /// true.
        /// </summary>
        [Optional]
        public bool IncludeMissingVariables { get; set; }
    }

    [MessageContract]
    public class GetCommonVariablesByTenantIdResponse
    {
        protected GetCommonVariablesByTenantIdResponse()
        {
        }

        /// <summary>
        /// Only TenantId and Variables are set here. MissingVariables has to be assigned
        /// separately.
        /// </summary>
        public GetCommonVariablesByTenantIdResponse(TenantId tenantId, TenantCommonVariableV2[] variables)
        {
            TenantId = tenantId;
            Variables = variables;
        }

        [Required]
        public TenantId TenantId { get; set; }
        [Required]
        public TenantCommonVariableV2[] Variables { get; set; }
        /// <summary>
        /// This is null unless assigned after construction. Readers should treat null as different
        /// from an empty array.
        /// </summary>
        [Optional]
        public MissingTenantCommonVariable[]? MissingVariables { get; set; }
    }
}
