/*
 * Declares a request for tenant variables in one space and the response it expects, tied together
 * through the IRequest generic arguments. The request must carry a SpaceId and may also carry a
 * ProjectId. The response wraps an array of TenantVariableResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class GetAllTenantVariablesRequest : IRequest<GetAllTenantVariablesRequest, GetAllTenantVariablesResponse>, ISpaceScoped
    {
        /// <summary>
        /// The parameterless constructor is protected, so outside code has to build the request
        /// through the SpaceId constructor.
        /// </summary>
        protected GetAllTenantVariablesRequest()
        {
        }

        public GetAllTenantVariablesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The public constructor does not set this, so it stays null unless a caller assigns it.
        /// </summary>
        [Optional]
        public ProjectId? ProjectId { get; set; }
    }

    [MessageContract]
    public class GetAllTenantVariablesResponse
    {
        protected GetAllTenantVariablesResponse()
        {
        }

        public GetAllTenantVariablesResponse(TenantVariableResource[] tenantVariableResources)
        {
            TenantVariableResources = tenantVariableResources;
        }

        [Required]
        public TenantVariableResource[] TenantVariableResources { get; set; }
    }
}
