/*
 * Declares a space-scoped request for the multi-tenancy status and a response that wraps a single
 * MultiTenancyStatusResource. The two types are linked through the IRequest generic arguments.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    [MessageContract]
    public class GetTenantStatusRequest : IRequest<GetTenantStatusRequest, GetTenantStatusResponse>, ISpaceScoped
    {
        protected GetTenantStatusRequest()
        {
        }

        /// <summary>
        /// SpaceId is the only data the request carries, and it is set only through this
        /// constructor.
        /// </summary>
        public GetTenantStatusRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
    }

    [MessageContract]
    public class GetTenantStatusResponse
    {
        protected GetTenantStatusResponse()
        {
        }

        public GetTenantStatusResponse(MultiTenancyStatusResource multiTenancyStatus)
        {
            MultiTenancyStatus = multiTenancyStatus;
        }

        [Required]
        public MultiTenancyStatusResource MultiTenancyStatus { get; set; }
    }
}
