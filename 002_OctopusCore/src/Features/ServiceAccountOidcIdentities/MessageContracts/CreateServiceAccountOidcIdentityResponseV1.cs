/*
 * Response to creating a service account OIDC identity, carrying only the new identity's Id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class CreateServiceAccountOidcIdentityResponseV1
    {
        /// <summary>
        /// Protected, so ordinary callers must supply the Id.
        /// </summary>
        protected CreateServiceAccountOidcIdentityResponseV1()
        {
        }

        public CreateServiceAccountOidcIdentityResponseV1(ServiceAccountOidcIdentityId id)
        {
            Id = id;
        }

        [Required]
        public ServiceAccountOidcIdentityId Id { get; set; }
    }
}
