/*
 * Command to delete one OIDC identity, answered with a response that carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    [MessageContract]
    public class DeleteServiceAccountOidcIdentityCommandV1
        : ICommand<DeleteServiceAccountOidcIdentityCommandV1, DeleteServiceAccountOidcIdentityResponseV1>, ISystemScoped
    {
        protected DeleteServiceAccountOidcIdentityCommandV1()
        {
        }

        public DeleteServiceAccountOidcIdentityCommandV1(UserId serviceAccountId, ServiceAccountOidcIdentityId id)
        {
            ServiceAccountId = serviceAccountId;
            Id = id;
        }

        /// <summary>
        /// Both ids are required, so a delete names the owning account as well as the identity
        /// itself.
        /// </summary>
        [Required]
        public UserId ServiceAccountId { get; set; }

        [Required]
        public ServiceAccountOidcIdentityId Id { get; set; }
    }
}
