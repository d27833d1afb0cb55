/*
 * Request for one OIDC identity by its Id, together with the owning service account, answered with
 * GetServiceAccountOidcIdentityByIdResponseV1.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class GetServiceAccountOidcIdentityByIdRequestV1 : IRequest<GetServiceAccountOidcIdentityByIdRequestV1, GetServiceAccountOidcIdentityByIdResponseV1>, ISystemScoped
    {
        /// <summary>
        /// Protected, so ordinary callers must give both ids.
        /// </summary>
        protected GetServiceAccountOidcIdentityByIdRequestV1()
        {
        }

        public GetServiceAccountOidcIdentityByIdRequestV1(UserId serviceAccountId, ServiceAccountOidcIdentityId id)
        {
            ServiceAccountId = serviceAccountId;
            Id = id;
        }

        [Required]
        public UserId ServiceAccountId { get; set; }

        [Required]
        public ServiceAccountOidcIdentityId Id { get; set; }
    }
}
