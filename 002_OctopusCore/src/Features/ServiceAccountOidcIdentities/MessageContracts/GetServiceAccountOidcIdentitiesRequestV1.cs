/*
 * Paged request for a service account's OIDC identities, with Skip and Take forming the page
 * window required by IPaginationRequest.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class GetServiceAccountOidcIdentitiesRequestV1 : IRequest<GetServiceAccountOidcIdentitiesRequestV1, GetServiceAccountOidcIdentitiesResponseV1>, IPaginationRequest, ISystemScoped
    {
        protected GetServiceAccountOidcIdentitiesRequestV1()
        {
        }

        public GetServiceAccountOidcIdentitiesRequestV1(UserId serviceAccountId, int skip, int take)
        {
            ServiceAccountId = serviceAccountId;
            Skip = skip;
            Take = take;
        }

        [Required]
        public UserId ServiceAccountId { get; set; }

        /// <summary>
        /// Skip is how many identities to pass over before the page starts; its range is checked by
        /// PaginationSkipValidator.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Required]
        public int Skip { get; set; }

        /// <summary>
        /// Take is the page size, checked by PaginationTakeValidator; Skip 20 with Take 10 asks for
        /// the third page of ten.
        /// </summary>
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Required]
        public int Take { get; set; }
    }
}
