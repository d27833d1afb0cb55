/*
 * Declares a request for one tenant's project variables within a space, and its response, tied
 * together through IRequest. It has the same layout as the common-variables contract: a tenant id,
 * a space id and an opt-in flag for missing variables. The response holds the variables plus an
 * optional array of missing project variables.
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
    public class GetProjectVariablesByTenantIdRequest : IRequest<GetProjectVariablesByTenantIdRequest, GetProjectVariablesByTenantIdResponse>, ISpaceScoped
    {
        protected GetProjectVariablesByTenantIdRequest()
        {
        }

        public GetProjectVariablesByTenantIdRequest(TenantId tenantId, SpaceId spaceId)
        {
            TenantId = tenantId;
            SpaceId = spaceId;
        }

        [Required]
        public TenantId TenantId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
                
        /// <summary>
        /// This defaults to false because the bool has no initializer. A caller has to set it to
        /// ask for missing variables.
        /// </summary>
        [Optional]
        public bool IncludeMissingVariables { get; set; }
    }

    [MessageContract]
    public class GetProjectVariablesByTenantIdResponse
    {
        protected GetProjectVariablesByTenantIdResponse()
        {
        }

        public GetProjectVariablesByTenantIdResponse(TenantId tenantId, TenantProjectVariableV2[] variables)
        {
            TenantId = tenantId;
            Variables = variables;
        }

        [Required]
        public TenantId TenantId { get; set; }
        [Required]
        public TenantProjectVariableV2[] Variables { get; set; }
        /// <summary>
        /// The constructor leaves this null. It is populated only when code assigns it after
        /// construction.
        /// </summary>
        [Optional]
        public MissingTenantProjectVariable[]? MissingVariables { get; set; }
    }
}
